using System;
using System.Collections.Generic;
using System.IO;

namespace RemoteControl.Updates;

/// <summary>
/// What the build trusts for updates. A test build (-p:TestBuild=true) uses the test update
/// address and its own install names.
/// </summary>
internal sealed record UpdateTrust(bool TestBuild);

/// <summary>
/// installation.json at the root of an installed tree.
/// </summary>
internal sealed record InstallationConfig(
    string IdentityPath,
    string? UpdateServer,
    string? UpdateKey,
    int UpdateInterval,
    string? UpdateChannel,
    bool Desktop,
    bool MachineService);

/// <summary>
/// state.json of the updater: the installed sequence, the highest one ever attempted, and the
/// sequence of an update that has not finished.
/// </summary>
internal sealed record UpdateState(long Current, long HighestAttempted, long? Pending);

internal static class ApplicationPins
{
    /// <summary>
    /// Every running application keeps its root/pins/*.pin open, so an exclusive open of each
    /// pin succeeds only while none runs. The caller owns the returned streams.
    /// </summary>
    internal static List<FileStream> AcquireAllIdle(string root)
    {
        var held = new List<FileStream>();
        var pins = Path.Combine(root, "pins");
        if (!Directory.Exists(pins))
            return held;
        try
        {
            foreach (var pin in Directory.EnumerateFiles(pins, "*.pin"))
                held.Add(new FileStream(pin, FileMode.Open, FileAccess.ReadWrite, FileShare.None));
        }
        catch
        {
            // A pin in use means the tree is not idle: nothing stays held.
            foreach (var stream in held)
                stream.Dispose();
            throw;
        }
        return held;
    }
}
