namespace Harbor.Services;

/// <summary>
/// Counts how many times something went wrong close together: three failures within
/// ten seconds make a burst.
/// </summary>
internal sealed class FaultBurst
{
    private const long BurstLimitMs = 10000;
    private const int BurstSize = 3;

    /// <summary>
    /// Time of the first fault in the current window, in the caller's millisecond clock.
    /// </summary>
    private long _first;
    private int _count;

    /// <summary>Records one fault; true once they have come too fast to be a coincidence.</summary>
    public bool Record(long milliseconds)
    {
        // A gap long enough to reset, or a clock that has gone backwards, restarts the
        // count rather than letting old faults reach across it.
        if (_count == 0 || milliseconds - _first > BurstLimitMs || milliseconds < _first)
        {
            _first = milliseconds;
            _count = 0;
        }

        // The count is reset to zero on restart, so the pre-increment makes the current fault the
        // first. Faults at 0, 4000 and 9000 ms report a burst on the third.
        return ++_count >= BurstSize;
    }
}
