using System;
using System.IO;
using RemoteControl.Shared;
using RemoteControl.Updates;
using Xunit;

namespace RemoteControl.Setup.Tests;

public sealed class MachineServiceTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Fact]
    public void EnrollmentNeedsHttpsAFullInvitationAndTime()
    {
        var invitation = Convert.ToBase64String(new byte[32]).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var enrollment = new MachineEnrollment("https://api.example/", invitation, Now.AddMinutes(10));

        Assert.True(enrollment.Valid(Now));
        Assert.False((enrollment with { Server = "http://api.example/" }).Valid(Now));
        Assert.False((enrollment with { Invitation = invitation[..42] }).Valid(Now));
        Assert.False(enrollment.Valid(Now.AddMinutes(10)));
    }

    [Fact]
    public void PolicyNeedsARegisteredDeviceAndAtMostADay()
    {
        // As MachineSetup builds it.
        var policy = new ServiceAccessPolicy(
            1, Guid.NewGuid(), Guid.NewGuid(), Now, Now.AddMinutes(1440), true, false, [Guid.NewGuid()]);

        Assert.True(policy.IsValid(Now));
        Assert.False((policy with { DeviceId = Guid.Empty }).IsValid(Now));
        Assert.False((policy with { ExpiresUtc = Now.AddMinutes(1441) }).IsValid(Now));
    }

    [Fact]
    public void EmbeddedAgentInstallsOnceAndUninstalls()
    {
        var folder = Directory.CreateTempSubdirectory("machine-").FullName;
        var root = Path.Combine(folder, "root");
        var trust = new UpdateTrust(false);
        var config = new InstallationConfig(Path.Combine(folder, "identity.json"), null, null, 500, null, false, true);
        try
        {
            Program.InstallEmbedded(root, config, trust, false);

            Assert.StartsWith("Stand-in", File.ReadAllText(Path.Combine(root, "Agent.exe")));
            Assert.True(File.Exists(Path.Combine(root, "lib", "Agent.Core.dll")));
            Assert.Equal(config, LocalFiles.Read<InstallationConfig>(Path.Combine(root, "installation.json")));
            Assert.Throws<InvalidOperationException>(() => Program.InstallEmbedded(root, config, trust, false));

            AgentSetup.Uninstall(root, trust);
            Assert.False(Directory.Exists(root));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
