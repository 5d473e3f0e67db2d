using System;
using System.IO;
using RemoteControl.Shared;
using RemoteControl.Updates;

namespace RemoteControl.Setup;

internal static class Program
{
    // The project file gives the embedded Agent these resource names.
    private const string PayloadPrefix = "Agent/";
    private const string ServiceResource = "AgentService.exe";

    /// <summary>
    /// A plain start and the elevated relaunch with --machine-setup both open the machine setup,
    /// which handles elevation itself.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
#if TEST_BUILD
        return MachineSetup.Run(new UpdateTrust(true));
#else
        return MachineSetup.Run(new UpdateTrust(false));
#endif
    }

    /// <summary>
    /// Writes the embedded Agent files into root, then its installation.json. reuseRoot false
    /// refuses a root that already exists.
    /// </summary>
    internal static void InstallEmbedded(string root, InstallationConfig config, UpdateTrust trust, bool reuseRoot)
    {
        if (!reuseRoot && Directory.Exists(root))
            throw new InvalidOperationException("INSTALL_ROOT_EXISTS");
        LocalFiles.PrivateDirectory(root, true);
        var assembly = typeof(Program).Assembly;
        foreach (var name in assembly.GetManifestResourceNames())
        {
            if (!name.StartsWith(PayloadPrefix, StringComparison.Ordinal))
                continue;
            var target = Path.Combine(root, name[PayloadPrefix.Length..]);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var source = assembly.GetManifestResourceStream(name)!;
            using var file = new FileStream(target, FileMode.Create, FileAccess.Write);
            source.CopyTo(file);
        }
        LocalFiles.Atomic(Path.Combine(root, "installation.json"), config);
    }

    internal static byte[] ReadEmbeddedService(UpdateTrust trust)
    {
        using var source = typeof(Program).Assembly.GetManifestResourceStream(ServiceResource) ??
                           throw new InvalidDataException("SERVICE_IMAGE");
        using var image = new MemoryStream();
        source.CopyTo(image);
        return image.ToArray();
    }
}

internal static class AgentSetup
{
    /// <summary>
    /// Deletes an installed tree; installation.json marks it as one, so no other folder is
    /// removed.
    /// </summary>
    internal static void Uninstall(string root, UpdateTrust trust)
    {
        LocalFiles.NoLinks(root);
        if (!File.Exists(Path.Combine(root, "installation.json")))
            throw new InvalidDataException("UNINSTALL_NOT_INSTALLED");
        Directory.Delete(root, true);
    }
}
