namespace LansaNix.Windows;

/// <summary>
/// The tunnel is not in the state a step needs: missing components, a stopped core, a lost adapter.
/// </summary>
internal sealed class TunnelStateException(string message) : Exception(message);

/// <summary>
/// Keeps the connection stage that failed, so the user is told where the tunnel stopped.
/// </summary>
internal sealed class TunnelStageException(string stage, Exception inner)
    : Exception($"{stage}: {inner.Message}", inner)
{
    public string Stage { get; } = stage;
}
