using System;
using System.IO;
using System.Linq;
using RemoteControl.Shared;
using RemoteControl.Updates;
using Xunit;

namespace RemoteControl.Setup.Tests;

public sealed class PreservedInstallationTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("preserved-").FullName;
    private readonly string root;
    private readonly string identity;

    public PreservedInstallationTests()
    {
        // An idle desktop install whose registration sits beside it.
        root = Path.Combine(folder, "app");
        identity = Path.Combine(folder, "identity.json");
        Directory.CreateDirectory(Path.Combine(root, "pins"));
        File.WriteAllText(Path.Combine(root, "Agent.exe"), "old");
        LocalFiles.Atomic(Path.Combine(root, "installation.json"),
            new InstallationConfig(identity, null, null, 500, null, true, false));
        LocalFiles.Atomic(Path.Combine(root, "state.json"), new UpdateState(40, 42, null));
    }

    public void Dispose() => Directory.Delete(folder, true);

    private string Replace(long sequence, Action? install = null) =>
        PreservedInstallation.ReplaceIdle(root, identity, sequence, install ?? (() =>
        {
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "Agent.exe"), "new");
        }));

    private void AssertUntouched()
    {
        Assert.Equal("old", File.ReadAllText(Path.Combine(root, "Agent.exe")));
        Assert.Single(Directory.GetDirectories(folder));
    }

    [Fact]
    public void IdleTreeMovesAsideAndInstallRunsFromTheHighestSequenceOn()
    {
        Assert.Throws<InvalidDataException>(() => Replace(41));
        AssertUntouched();

        var preserved = Replace(42);

        Assert.Equal(folder, Path.GetDirectoryName(preserved));
        Assert.StartsWith(root + ".preserved-", preserved);
        Assert.Equal("old", File.ReadAllText(Path.Combine(preserved, "Agent.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(root, "Agent.exe")));
    }

    [Fact]
    public void FailedInstallPutsTheTreeBackAndRethrows()
    {
        var failure = new FormatException("install");

        var thrown = Assert.Throws<FormatException>(() => Replace(42, () => throw failure));

        Assert.Same(failure, thrown);
        AssertUntouched();
    }

    [Fact]
    public void RefusalsLeaveTheTreeInPlace()
    {
        // The identity inside the root would move away with it.
        Assert.Throws<InvalidDataException>(() => PreservedInstallation.ReplaceIdle(
            root, Path.Combine(root, "identity.json"), 42, () => { }));

        // A running updater holds its lock, a running application its pin.
        foreach (var held in new[] { "updater.lock", Path.Combine("pins", "desktop.pin") })
        {
            using (new FileStream(Path.Combine(root, held), FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                Assert.Throws<IOException>(() => Replace(42));
            AssertUntouched();
        }

        // A link would pull outside files into the moved tree.
        File.CreateSymbolicLink(Path.Combine(root, "outside"), identity);
        Assert.Throws<InvalidDataException>(() => Replace(42));
        File.Delete(Path.Combine(root, "outside"));

        // The tree belongs to a machine install, not to this desktop registration.
        LocalFiles.Atomic(Path.Combine(root, "installation.json"),
            new InstallationConfig(identity, null, null, 500, null, false, true));
        Assert.Throws<InvalidDataException>(() => Replace(42));
        AssertUntouched();
    }
}
