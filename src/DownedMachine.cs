using System;

namespace PeldeBex.Revive;

internal enum LifeState
{
    Alive,
    Downed,
    DeathPending,
}

/// <summary>Why a lethal blow is the normal death instead of going down.</summary>
internal enum DownRefusal
{
    None,
    NotAlive,
    NotUsable,
    CoolingDown,
    CauseNotRevivable,
    NobodyNear,
}

/// <summary>The local player's life: alive, down for a time, or on the way to the game's death.</summary>
internal sealed class DownedMachine
{
    private double _endsAt;
    private double _protectedUntil = double.NegativeInfinity;
    private double _cooldownUntil = double.NegativeInfinity;

    public LifeState State { get; private set; }

    public bool IsDowned => State == LifeState.Downed;

    public double DownedAt { get; private set; }

    public int DeathsCompleted { get; private set; }

    public float SecondsLeft(double now)
    {
        return IsDowned ? (float)Math.Max(0.0, _endsAt - now) : 0f;
    }

    public float SecondsDown(double now)
    {
        return IsDowned ? (float)(now - DownedAt) : 0f;
    }

    public bool Expired(double now)
    {
        return IsDowned && now >= _endsAt;
    }

    public bool IsProtected(double now)
    {
        return now < _protectedUntil;
    }

    /// <summary>None when a lethal blow may down the player, else the first reason that refuses.</summary>
    public DownRefusal CanDown(double now, bool usable, bool friendNear, bool revivableCause)
    {
        if (State != LifeState.Alive)
        {
            return DownRefusal.NotAlive;
        }
        if (!usable)
        {
            return DownRefusal.NotUsable;
        }
        if (now < _cooldownUntil)
        {
            return DownRefusal.CoolingDown;
        }
        if (!revivableCause)
        {
            return DownRefusal.CauseNotRevivable;
        }
        return friendNear ? DownRefusal.None : DownRefusal.NobodyNear;
    }

    public bool BeginDown(double now, float seconds)
    {
        if (State != LifeState.Alive)
        {
            return false;
        }
        State = LifeState.Downed;
        DownedAt = now;
        _endsAt = now + seconds;
        return true;
    }

    /// <summary>Carries on a stored period with the seconds it had left.</summary>
    public bool BeginResume(double now, float seconds)
    {
        return BeginDown(now, seconds);
    }

    /// <summary>Moves a downed player on to the game's death; false from any other state.</summary>
    public bool RequestDeath()
    {
        if (State != LifeState.Downed)
        {
            return false;
        }
        State = LifeState.DeathPending;
        return true;
    }

    public void NotifyVanillaDeath()
    {
        DeathsCompleted++;
        Reset();
    }

    /// <summary>Gets the player up, protected from damage for one span and from going down again for the other.</summary>
    public bool Revive(double now, float protectionSeconds, float cooldownSeconds)
    {
        if (State != LifeState.Downed)
        {
            return false;
        }
        State = LifeState.Alive;
        _protectedUntil = now + protectionSeconds;
        _cooldownUntil = now + cooldownSeconds;
        return true;
    }

    /// <summary>Drops everything but the count of deaths.</summary>
    public void Reset()
    {
        State = LifeState.Alive;
        DownedAt = 0.0;
        _endsAt = 0.0;
        _protectedUntil = double.NegativeInfinity;
        _cooldownUntil = double.NegativeInfinity;
    }
}
