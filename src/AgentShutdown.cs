namespace RemoteControl.Setup;

using System;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// Deterministic release shutdown of a running Agent.
/// </summary>
internal static class AgentShutdown
{
    /// <summary>
    /// Runs both steps in order; only IOException and cancellation from disconnect are absorbed,
    /// any other failure propagates and skips the idle check.
    /// </summary>
    internal static async Task DisconnectAndWait(Func<Task> disconnect,
        Func<Task> requireIdle)
    {
        try { await disconnect(); }
        // No live control connection (Agent already gone or the relay unreachable) is
        // not an error: the idle poll below then observes the release outcome directly.
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { }
        // Failures here always propagate.
        await requireIdle();
    }
}
