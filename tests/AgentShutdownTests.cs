using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace RemoteControl.Setup.Tests;

public sealed class AgentShutdownTests
{
    [Fact]
    public async Task LostConnectionStillChecksIdleAndOtherFailuresStop()
    {
        var idleChecks = 0;
        Task RequireIdle()
        {
            idleChecks++;
            return Task.CompletedTask;
        }

        await AgentShutdown.DisconnectAndWait(() => throw new IOException("gone"), RequireIdle);
        Assert.Equal(1, idleChecks);

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            AgentShutdown.DisconnectAndWait(() => throw new UnauthorizedAccessException(), RequireIdle));
        Assert.Equal(1, idleChecks);
    }
}
