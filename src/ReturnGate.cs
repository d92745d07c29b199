/*
 * Limits how long a return check may wait for one character. Observe restarts the clock whenever a
 * different instance id arrives. Evaluate turns the two readiness flags into Go, a wait or GiveUp,
 * and MarkDone and Reset end the check or reopen it.
 */
namespace PeldeBex.Revive;

internal enum ReturnReadiness
{
    Go,
    WaitForPlayer,
    WaitForArea,
    GiveUp,
}

/// <summary>Bounds the return check of one character: once done, or given up after a while.</summary>
internal sealed class ReturnGate
{
    private const double GiveUpAfter = 60.0;
    private bool _seen;
    private int _instanceId;
    private double _firstSeen;

    public bool IsDone { get; private set; }

    /// <summary>Another character than before starts the check afresh.</summary>
    public void Observe(int instanceId, double now)
    {
        if (_seen && instanceId == _instanceId)
        {
            return;
        }
        _seen = true;
        _instanceId = instanceId;
        _firstSeen = now;
        IsDone = false;
    }

    public void MarkDone()
    {
        IsDone = true;
    }

    public void Reset()
    {
        // Clearing _seen makes the next Observe restart the clock, even for the same instance id.
        _seen = false;
        IsDone = false;
    }

    public ReturnReadiness Evaluate(double now, bool notReady, bool areaNotReady, bool force)
    {
        if (force || (!notReady && !areaNotReady))
        {
            return ReturnReadiness.Go;
        }
        // Force and readiness are checked before the timeout. For example, first seen at 100 and
        // now 160 gives 60, which reaches GiveUpAfter, so GiveUp; at 159.9 the check still waits.
        if (now - _firstSeen >= GiveUpAfter)
        {
            return ReturnReadiness.GiveUp;
        }
        return notReady ? ReturnReadiness.WaitForPlayer : ReturnReadiness.WaitForArea;
    }
}
