using System;

namespace PeldeBex.Revive;

internal enum GiveUpStatus
{
    Idle,
    Holding,
    Completed,
}

/// <summary>The downed player's hold of the give-up key.</summary>
internal sealed class GiveUpHold
{
    private float _required;
    private double _period = double.NaN;
    private bool _armed;
    private bool _holding;
    private double _startedAt;

    public GiveUpHold(float requiredSeconds)
    {
        _required = requiredSeconds;
    }

    public float Progress { get; private set; }

    public void SetRequired(float seconds)
    {
        _required = seconds;
    }

    /// <summary>
    /// Completed once the key has been held the required time. A key already held when the player
    /// went down does not count until it is let go, and input that is not usable drops the hold.
    /// </summary>
    public GiveUpStatus Update(double now, double downedAt, bool held, bool inputUsable)
    {
        if (downedAt != _period)
        {
            _period = downedAt;
            _armed = false;
            _holding = false;
        }
        if (!held || !inputUsable)
        {
            _armed |= inputUsable;
            _holding = false;
            Progress = 0f;
            return GiveUpStatus.Idle;
        }
        if (!_armed)
        {
            return GiveUpStatus.Idle;
        }
        if (!_holding)
        {
            _holding = true;
            _startedAt = now;
        }
        Progress = _required <= 0f ? 1f : (float)Math.Min(1.0, (now - _startedAt) / _required);
        if (Progress < 1f)
        {
            return GiveUpStatus.Holding;
        }
        _armed = false;
        _holding = false;
        return GiveUpStatus.Completed;
    }

    public void Reset()
    {
        _period = double.NaN;
        _armed = false;
        _holding = false;
        Progress = 0f;
    }
}
