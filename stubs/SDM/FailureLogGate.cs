// Stand-in for the host SDK's failure log gate (SDM.Core.Diagnostics is not to be had here).
namespace SDM.Core.Diagnostics;

/// <summary>
/// Lets the first of a run of equal failures be logged and counts the repeats, until a recovery is
/// reported.
/// </summary>
public sealed class FailureLogGate
{
    private readonly object _sync = new();
    private string? _lastMessage;
    private bool _failing;
    private int _suppressed;

    /// <summary>
    /// True for the first of a run of equal failures; false, counted as suppressed, for repeats.
    /// </summary>
    public bool ShouldLog(string message)
    {
        lock (_sync)
        {
            _failing = true;
            if (string.Equals(_lastMessage, message, StringComparison.Ordinal))
            {
                _suppressed++;
                return false;
            }

            _lastMessage = message;
            return true;
        }
    }

    /// <summary>
    /// True once after failures, with the number suppressed; then starts afresh.
    /// </summary>
    public bool Recovered(out int suppressed)
    {
        lock (_sync)
        {
            suppressed = _suppressed;
            if (!_failing)
            {
                return false;
            }

            _failing = false;
            _lastMessage = null;
            _suppressed = 0;
            return true;
        }
    }
}
