using System;

namespace PeldeBex.Revive;

internal enum HoldStatus
{
    Idle,
    Holding,
    Completed,
    Interrupted,
}

/// <summary>The reviver's hold of the key on one downed body.</summary>
internal sealed class HoldTracker
{
    private float _required;
    private double _startedAt;
    private bool _waitForRelease;

    public HoldTracker(float requiredSeconds)
    {
        _required = requiredSeconds;
    }

    /// <summary>The id of the body being held, or null.</summary>
    public string Target { get; private set; }

    public float Progress { get; private set; }

    public void SetRequired(float seconds)
    {
        _required = seconds;
    }

    /// <summary>
    /// A hold runs while the key is held on a candidate. After a completed hold no new one starts
    /// until the key is let go.
    /// </summary>
    public HoldStatus Update(double now, bool held, bool candidate, string target)
    {
        if (!held)
        {
            _waitForRelease = false;
        }
        if (Target != null)
        {
            if (!held || !candidate || target != Target)
            {
                Reset();
                return HoldStatus.Interrupted;
            }
            Progress = _required <= 0f ? 1f : (float)Math.Min(1.0, (now - _startedAt) / _required);
            if (Progress < 1f)
            {
                return HoldStatus.Holding;
            }
            Reset();
            _waitForRelease = true;
            return HoldStatus.Completed;
        }
        if (!held || !candidate || _waitForRelease)
        {
            return HoldStatus.Idle;
        }
        Target = target;
        _startedAt = now;
        Progress = 0f;
        return HoldStatus.Holding;
    }

    public void Reset()
    {
        Target = null;
        Progress = 0f;
    }
}
