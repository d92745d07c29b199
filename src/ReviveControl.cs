using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Revive;

/// <summary>Keeps the local player down instead of dead until a friend revives them or the time runs out.</summary>
internal static class ReviveControl
{
    private static ModConfig _cfg;
    private static ModInfo _mod;

    private static string _downKey;
    private static string _endKey;
    private static string _requestRpc;
    private static string _resultRpc;
    private static string _lightRpc;

    /// <summary>
    /// Test override for the give-up key state. <c>null</c> falls back to the
    /// configured keys.
    /// </summary>
    private static bool? _giveUpHeldOverride;

    internal static volatile bool Suspended;

    internal static readonly DownedMachine Machine = new DownedMachine();
    private static readonly HoldTracker Hold = new HoldTracker(3f);
    private static readonly GiveUpHold GiveUpTracker = new GiveUpHold(2f);

    private static readonly MessageGate LightGate = new MessageGate();

    /// <summary>Players that monsters were told not to target.</summary>
    private static readonly HashSet<Player> Skipped = new HashSet<Player>();
    /// <summary>
    /// Starts at -100 so the first request is never throttled: at Time.time 0 the gap is already
    /// 100 s, well over 1.5 s.
    /// </summary>
    private static float _lastRequestAt = -100f;

    /// <summary>
    /// When the answer to the last revive request may still be in flight. An
    /// answer that arrives later than this is one nobody asked for, so it is
    /// read and dropped.
    /// </summary>
    private static float _pendingUntil = -100f;

    private static readonly StringBuilder Text = new StringBuilder(160);

    // record keys and the return machinery
    private static string _recordVersionKey;
    private static string _recordWorldKey;
    private static string _recordSecondsKey;
    private static bool _returnPending;
    private static float _nextReturnLook;
    private static float _nextRecordWrite;
    private static int _resumes;
    private static bool _loggedRecordError;
    private static readonly ReturnGate Gate = new ReturnGate();

    /// <summary>True while the player is kept up by the mod.</summary>
    internal static bool IsDowned => Machine.IsDowned;

    internal static float SecondsLeft => Machine.SecondsLeft(Time.time);
    internal static int DeathsCompleted => Machine.DeathsCompleted;

    /// <summary>
    /// Goes into the downed state as if the local player had taken a lethal
    /// blow. Returns false unless the feature is on, the local player is
    /// usable and the machine allows going down.
    /// </summary>
    internal static bool ForceDown()
    {
        Player player = Player.m_localPlayer;
        if (_cfg == null || player == null || !FeatureOn || !IsUsable(player))
        {
            return false;
        }
        // The true values stand in for the friend-nearby and cause checks, so only the feature,
        // usability and the machine's own state can refuse.
        double now = Time.time;
        if (Machine.CanDown(now, true, true, true) != DownRefusal.None)
        {
            return false;
        }
        return EnterDowned(player, now);
    }

    /// <summary>True while a downed record is stored on the local character.</summary>
    internal static bool HasDownedRecord => ReadThisWorldRecord(Player.m_localPlayer) != null;

    /// <summary>Seconds left as recorded on the character, or 0.</summary>
    internal static float RecordedSecondsLeft
    {
        get
        {
            DownRecord record = ReadThisWorldRecord(Player.m_localPlayer);
            return record == null ? 0f : record.SecondsLeft;
        }
    }

    /// <summary>How many times the return was carried out.</summary>
    internal static int ResumesPerformed => _resumes;

    /// <summary>
    /// Runs the return check once, forced. Returns whether the downed state
    /// took over.
    /// </summary>
    internal static bool SimulateReturn()
    {
        Player player = Player.m_localPlayer;
        if (_cfg == null || player == null)
        {
            return false;
        }
        try
        {
            return CheckReturn(player, Time.time, true);
        }
        catch (Exception exception)
        {
            Log.Error("The simulated return failed: " + exception);
            return false;
        }
    }

    /// <summary>
    /// Drops the downed state without dying and keeps the stored record.
    /// Returns true only when the downed state was really active.
    /// </summary>
    internal static bool ForgetDownedKeepRecord()
    {
        Player player = Player.m_localPlayer;
        if (_cfg == null || player == null || !Machine.IsDowned)
        {
            return false;
        }
        // The record is not touched, so HasDownedRecord stays true for the return check to find.
        Machine.Reset();
        Hold.Reset();
        GiveUpTracker.Reset();
        try
        {
            ClearDown(player);
        }
        catch (Exception exception)
        {
            Log.Debug("Clear on forget: " + exception.Message);
        }
        // The kept record has to be able to run the return check again.
        Gate.Reset();
        return true;
    }

    /// <summary>Gives up now: the real death runs. Returns false unless the player is down.</summary>
    internal static bool GiveUp()
    {
        return DieNow("gave up");
    }

    /// <summary>Progress of the give-up hold, 0..1, for the notice.</summary>
    internal static float GiveUpProgress
    {
        get
        {
            if (!Machine.IsDowned)
            {
                return 0f;
            }
            // The tracker's value is clamped to 0..1 for the notice.
            return Math.Max(0f, Math.Min(1f, GiveUpTracker.Progress));
        }
    }

    /// <summary>Test override for the key state. Not used in play.</summary>
    internal static bool SetGiveUpHeldOverride(bool? held)
    {
        if (_cfg == null)
        {
            return false;
        }
        _giveUpHeldOverride = held;
        return true;
    }

    /// <summary>
    /// Asks the downed player's owner to revive them, through a routed call
    /// addressed to the client that owns that player.
    /// </summary>
    internal static bool RequestRevive(Player target)
    {
        Player reviver = Player.m_localPlayer;
        if (_cfg == null || _mod == null || reviver == null || target == null || target == reviver)
        {
            return false;
        }
        // Only when this client actually holds a session, so a path that is
        // reached without one cannot announce the mod to anyone.
        if (!FeatureOn || Machine.State != LifeState.Alive || reviver.IsDead())
        {
            return false;
        }
        if (!IsDownedZdo(target) || target.IsDead())
        {
            return false;
        }
        if (!ReviveRules.Within(Vector3.Distance(reviver.transform.position, target.transform.position),
            _cfg.ReviveRangeValue))
        {
            return false;
        }
        // Owner 0 means no client owns the body, and there is nobody to route the request to.
        long owner = target.GetOwner();
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (owner == 0L || rpc == null)
        {
            return false;
        }
        // The same body is not asked twice in quick succession.
        string targetId = target.GetZDOID().ToString();
        float now = Time.time;
        // Requests for the same body are compared by network id string. A different target is sent
        // at once.
        if (targetId == _lastRequestTarget && now - _lastRequestAt < 1.5f)
        {
            return false;
        }
        _lastRequestAt = now;
        _lastRequestTarget = targetId;
        // A 5 s window in which RPC_ReviveResult accepts one answer.
        _pendingUntil = now + 5f;
        // The reviver is named by their own network id: range, identity and
        // the alive state are verified again when the request arrives.
        ZPackage package = new ZPackage();
        package.Write(1);
        package.Write(reviver.GetZDOID());
        rpc.InvokeRoutedRPC(owner, _requestRpc, package);
        Log.Debug("Asked " + target.GetPlayerName() + "'s client (" + owner + ") to revive them.");
        return true;
    }

    private static string _lastRequestTarget;

    /// <summary>
    /// Test-only: revive the local player without a reviver.
    /// </summary>
    internal static bool CompleteReviveLocal() => ReviveNow(null);

    internal static void Tick(float time)
    {
        if (_cfg == null)
        {
            return;
        }
        try
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // With no local player, as in the menu or between characters, all in-memory state
                // goes. The record stays on the character, and the gate is reset so the next
                // character gets its own return check.
                if (Machine.State != LifeState.Alive)
                {
                    Log.Debug("No local player; the downed state is cleared.");
                }
                Machine.Reset();
                Hold.Reset();
                GiveUpTracker.Reset();
                Gate.Reset();
                _returnPending = false;
                return;
            }
            if (Skipped.Count > 0)
            {
                // Unity objects that were destroyed compare equal to null, so bodies that have
                // left the scene drop out of the set here.
                Skipped.RemoveWhere(p => p == null);
            }
            try
            {
                // The return check runs before the downed branch, so a period it resumes is held,
                // timed and written on this same tick.
                CheckReturn(player, time, false);
            }
            catch (Exception exception)
            {
                Log.Error("The return check failed; the record is left as it is. " + exception);
                _returnPending = false;
                // A check that threw is marked done so it does not throw again every frame. The
                // stored record is kept for the next spawn.
                Gate.MarkDone();
            }
            if (!Machine.IsDowned)
            {
                return;
            }
            if (!FeatureOn)
            {
                DieNow("the feature went away");
                return;
            }
            // The timer is checked before usability, so an expired period is reported as such even
            // when the player also became unusable.
            if (Machine.Expired(time))
            {
                DieNow("the timer ended");
                return;
            }
            if (!IsUsable(player) || player.IsDead())
            {
                DieNow("the player is no longer usable");
                return;
            }
            HoldDown(player);
            if (!Machine.IsDowned)
            {
                return;
            }
            UpdateRecordClock(player, time);
            UpdateGiveUp(time);
        }
        catch (Exception exception)
        {
            Log.Error("The downed state failed; falling back to the normal death. " + exception);
            try
            {
                DieNow("an error");
            }
            catch (Exception nested)
            {
                Log.Error("The fallback death failed too: " + nested.Message);
            }
        }
    }

    internal static void Init(ModConfig cfg, ModInfo mod)
    {
        _cfg = cfg;
        _mod = mod;
        _downKey = mod.ZdoKey("IsDown");
        _endKey = mod.ZdoKey("DownEnd");
        _requestRpc = mod.RpcName("ReviveRequest");
        _resultRpc = mod.RpcName("ReviveResult");
        _lightRpc = mod.RpcName("LightChoice");
        _recordVersionKey = mod.ZdoKey("DownRecordVersion");
        _recordWorldKey = mod.ZdoKey("DownRecordWorld");
        _recordSecondsKey = mod.ZdoKey("DownRecordSeconds");
    }

    /// <summary>
    /// The plugin is being switched off by the operator: unwind every piece of
    /// state the mod still holds so stop cannot leave the player downed with
    /// the death suppressed forever.
    /// </summary>
    internal static void Suspend()
    {
        Suspended = true;
        try
        {
            // DieNow needs the machine still down, so it runs before the resets. Suspended is
            // already set, so FeatureOn is false from here on.
            DieNow("the plugin was disabled");
        }
        catch (Exception exception)
        {
            Log.Error("Could not finish the death on shutdown: " + exception.Message);
        }
        Machine.Reset();
        Hold.Reset();
        GiveUpTracker.Reset();
        Gate.Reset();
        _returnPending = false;
        _giveUpHeldOverride = null;
    }

    /// <summary>Turns the gate off again; the <c>Enabled</c> toggle decides after that.</summary>
    internal static void Resume()
    {
        Suspended = false;
    }

    /// <summary>Registers the routed calls and starts the session with clean state.</summary>
    internal static void RegisterRpcs()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null || _mod == null)
        {
            return;
        }
        rpc.Register<ZPackage>(_requestRpc, RPC_ReviveRequest);
        rpc.Register<ZPackage>(_resultRpc, RPC_ReviveResult);
        rpc.Register<ZPackage>(_lightRpc, RPC_LightChoice);
        // Every session starts with no downed state, no pending answer and no players marked for
        // monsters.
        Machine.Reset();
        Hold.Reset();
        GiveUpTracker.Reset();
        Gate.Reset();
        _returnPending = false;
        LightGate.Clear();
        _giveUpHeldOverride = null;
        Skipped.Clear();
        _lastRequestTarget = null;
        _lastRequestAt = -100f;
        _pendingUntil = -100f;
    }

    /// <summary>The world the local machine is sitting in, for the record.</summary>
    private static long CurrentWorldId()
    {
        try
        {
            // 0 stands for an unknown world here and is rejected by every reader and writer of the
            // record.
            return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;
        }
        catch (NullReferenceException)
        {
            return 0L;
        }
    }

    private static void WriteRecord(Player player, float secondsLeft)
    {
        long world = CurrentWorldId();
        if (world == 0L)
        {
            // Throws instead of writing a record no world could match. In EnterDowned this makes
            // the downing fail, and the normal death runs.
            throw new InvalidOperationException("the world id is not known");
        }
        Dictionary<string, string> data = player.m_customData;
        if (data == null)
        {
            throw new InvalidOperationException("the character has no custom data");
        }
        data[_recordVersionKey] = DownRecordCodec.EncodeVersion();
        data[_recordWorldKey] = DownRecordCodec.EncodeWorld(world);
        data[_recordSecondsKey] = DownRecordCodec.EncodeSeconds(secondsLeft);
    }

    private static void RemoveRecord(Player player)
    {
        if (player == null)
        {
            return;
        }
        Dictionary<string, string> data = player.m_customData;
        if (data == null)
        {
            return;
        }
        data.Remove(_recordVersionKey);
        data.Remove(_recordWorldKey);
        data.Remove(_recordSecondsKey);
    }

    /// <summary>Reads the record from the character's custom data.</summary>
    private static RecordStatus ReadRecord(Player player, out DownRecord record)
    {
        record = null;
        if (player == null || _recordVersionKey == null || player.m_customData == null)
        {
            return RecordStatus.Missing;
        }
        // Missing keys leave null strings, and Parse decides the status from those.
        player.m_customData.TryGetValue(_recordVersionKey, out string version);
        player.m_customData.TryGetValue(_recordWorldKey, out string world);
        player.m_customData.TryGetValue(_recordSecondsKey, out string seconds);
        return DownRecordCodec.Parse(version, world, seconds, out record);
    }

    /// <summary>
    /// The record on the character, but only when it is this world's.
    /// </summary>
    private static DownRecord ReadThisWorldRecord(Player player)
    {
        DownRecord record;
        if (ReadRecord(player, out record) != RecordStatus.Valid)
        {
            return null;
        }
        long world = CurrentWorldId();
        // An unknown world id, 0, never matches, so no record counts as this world's until the id
        // is known.
        return (world == 0L || record.WorldId != world) ? null : record;
    }

    /// <summary>
    /// Keeps the stored record counting down while the player is down,
    /// rewriting it every few seconds.
    /// </summary>
    private static void UpdateRecordClock(Player player, double now)
    {
        // The record is rewritten at most every 5 s, so it can lag the real clock by up to that
        // much. For example, written at 60 s left, a crash 4 s later reloads 60 s, before
        // ResumeSeconds is applied.
        if (now < _nextRecordWrite)
        {
            return;
        }
        _nextRecordWrite = (float)now + 5f;
        try
        {
            WriteRecord(player, Machine.SecondsLeft(now));
        }
        catch (Exception exception)
        {
            // A failed refresh is not fatal; it is reported once.
            if (!_loggedRecordError)
            {
                _loggedRecordError = true;
                Log.Warning("Could not update the downed record (shown once): " + exception.Message);
            }
        }
    }

    private static void EnsureLastHit(Player player)
    {
        if (player.m_lastHit == null)
        {
            player.m_lastHit = new HitData();
        }
    }

    /// <summary>
    /// Looks for a downed record on the local player and resumes the downed
    /// state once the player and the area are ready. The return gate bounds
    /// the attempts. Returns true when it resumed.
    /// </summary>
    private static bool CheckReturn(Player player, double now, bool force)
    {
        // The gate sees the character's instance id on every pass, even when the check is
        // otherwise skipped.
        Gate.Observe(player.GetInstanceID(), now);
        if (Gate.IsDone && !force)
        {
            return false;
        }
        if (!force && now < _nextReturnLook)
        {
            return false;
        }
        // Outside a forced run, a record is looked at no more than once every 0.25 s.
        _nextReturnLook = (float)now + 0.25f;

        bool sessionActive = VersionHandshake.SessionActive;
        bool featureEnabled = !Suspended && _cfg != null && Plugin.CoreApplied && _cfg.ReviveEnabled.Value;
        DownRecord record;
        RecordStatus status = ReadRecord(player, out record);
        long currentWorld = CurrentWorldId();
        ReturnAction disposition = DownRecordCodec.Decide(record, currentWorld, featureEnabled, sessionActive);

        // Without the feature, a session or a known world the record is
        // looked at again on a later pass instead of being settled now.
        if (disposition == ReturnAction.LeaveAlone)
        {
            // The gate is not marked done here. Polling goes on until the feature, the session and
            // the world id are all known, and only then is the record settled.
            if (!featureEnabled || !sessionActive || currentWorld == 0L)
            {
                _returnPending = false;
                return false;
            }
        }
        if (disposition != ReturnAction.Resume)
        {
            _returnPending = false;
            Gate.MarkDone();
            if (status == RecordStatus.Unreadable || status == RecordStatus.UnknownVersion)
            {
                Log.Warning("A downed record was left alone: " + status + ".");
            }
            else if (disposition == ReturnAction.LeaveAlone)
            {
                Log.Debug("A downed record for another world was left alone.");
            }
            return false;
        }

        // A downed period that is already running wins over the stored record, and the check is
        // closed.
        if (Machine.State != LifeState.Alive)
        {
            _returnPending = false;
            Gate.MarkDone();
            return false;
        }

        // From here IsLocalDowned reports true until the gate settles, covering the time while the
        // area loads.
        _returnPending = true;
        bool notReady =
            player.m_nview == null
            || !player.m_nview.IsValid()
            || !player.m_nview.IsOwner()
            || player.IsDead()
            || player.IsTeleporting()
            || player.InIntro()
            || player.InCutscene();
        ZNetScene scene = ZNetScene.instance;
        // The area around the player has to be loaded and the connection up
        // before the return runs.
        bool areaNotReady =
            scene == null
            || scene.IsAreaReady(player.transform.position) == false
            || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected;

        // Any result other than Go or GiveUp means waiting; the next poll comes at least 0.25 s
        // later.
        switch (Gate.Evaluate(now, notReady, areaNotReady, force))
        {
            case ReturnReadiness.Go:
                Gate.MarkDone();
                _returnPending = false;
                return ResumeNow(player, record, now);
            case ReturnReadiness.GiveUp:
                Gate.MarkDone();
                _returnPending = false;
                Log.Warning("The return check never became possible; the downed record stays for the next spawn.");
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Carries on the downed period stored on the character with the seconds
    /// it had left. A failing return falls back to the normal death.
    /// </summary>
    private static bool ResumeNow(Player player, DownRecord record, double now)
    {
        // The stored seconds are passed through ReviveRules.ResumeSeconds together with the
        // configured length, and the machine starts from that result.
        float resumedSeconds = ReviveRules.ResumeSeconds(record.SecondsLeft, _cfg.DownedSecondsValue);
        if (!Machine.BeginResume(now, resumedSeconds))
        {
            return false;
        }
        _resumes++;
        GiveUpTracker.Reset();
        try
        {
            // The death path reads the last hit, and a loaded character may
            // have none yet.
            EnsureLastHit(player);
            // The record is written again at once with the resumed value, and the periodic rewrite
            // is pushed back 5 s to match.
            WriteRecord(player, resumedSeconds);
            _nextRecordWrite = (float)now + 5f;
            PublishDown(player, resumedSeconds);
            ReleaseControls(player);
            player.SetHealth(1f);
            Log.Info("Back in the world while down: " + resumedSeconds.ToString() + " s left.");
            // Without a friend near, the resumed period ends at once.
            if (!FriendNear(player))
            {
                DieNow("nobody is near after logging back in");
                // True means the return was carried out, even when it ended straight in death.
                return true;
            }
            player.Message(MessageHud.MessageType.Center, "You are still down.");
            return true;
        }
        catch (Exception exception)
        {
            Log.Error("Could not resume the downed state; the normal death runs. " + exception);
            try
            {
                DieNow("resuming failed");
            }
            catch (Exception nested)
            {
                Log.Error("The fallback death failed too: " + nested.Message);
            }
            try
            {
                // A record that made the return fail is removed, so it cannot fail again on every
                // later spawn.
                RemoveRecord(player);
            }
            catch (Exception nestedRemove)
            {
                Log.Error("Could not remove the downed record: " + nestedRemove.Message);
            }
            return true;
        }
    }

    internal static bool FeatureOn =>
        !Suspended && _cfg != null && Plugin.CoreApplied && _cfg.ReviveEnabled.Value && VersionHandshake.SessionActive;

    /// <summary>
    /// Returns true when the game's death should be held back for the local player. Only the owning
    /// client decides, and only after a blow has already brought the health to zero or below. Any
    /// failure inside falls back to Abort, which leaves the health at zero so the normal death
    /// still runs.
    /// </summary>
    internal static bool BlockDeath(Character character)
    {
        Player player = character as Player;
        if (player == null || player != Player.m_localPlayer)
        {
            return false;
        }
        try
        {
            if (_cfg == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner())
            {
                return false;
            }
            // Only a blow that actually brought the health to zero is caught.
            if (player.IsDead() || player.GetHealth() > 0f)
            {
                return false;
            }
            double now = Time.time;
            switch (Machine.State)
            {
                case LifeState.Downed:
                    // With invulnerability off, a lethal hit while down becomes the real death.
                    // The machine is moved on first so the death is not caught a second time.
                    if (!FeatureOn || !_cfg.Invulnerable.Value)
                    {
                        Machine.RequestDeath();
                        return false;
                    }
                    // Invulnerable and down: the health is put back to 1 and the death is
                    // swallowed, the same value HoldDown keeps every tick.
                    player.SetHealth(1f);
                    return true;
                // A death that DieNow has already requested is let through here; catching it again
                // would put the player back down.
                case LifeState.DeathPending:
                    return false;
            }
            if (!FeatureOn)
            {
                return false;
            }
            DownRefusal refusal = Machine.CanDown(now, true, FriendNear(player), RevivableCause(player));
            if (refusal != DownRefusal.None)
            {
                Log.Debug("Normal death: " + refusal + ".");
                return false;
            }
            return EnterDowned(player, now);
        }
        catch (Exception exception)
        {
            Log.Error("Death check failed; the normal death runs. " + exception);
            Abort(player);
            return false;
        }
    }

    private static bool EnterDowned(Player player, double now)
    {
        float seconds = _cfg.DownedSecondsValue;
        if (!Machine.BeginDown(now, seconds))
        {
            return false;
        }
        // A fresh period is marked done for the return gate, so a stored record cannot resume over
        // it.
        GiveUpTracker.Reset();
        // A fresh downed period needs no return check.
        Gate.MarkDone();
        _returnPending = false;
        try
        {
            // The record is written before anything else changes. If the write throws, Abort
            // undoes the downing.
            WriteRecord(player, seconds);
            _nextRecordWrite = Time.time + 5f;
            PublishDown(player, seconds);
            ReleaseControls(player);
            player.Message(MessageHud.MessageType.Center, "You are down. A friend can revive you.");
            player.SetHealth(1f);
            Log.Info("Downed for " + seconds.ToString() + " s.");
            return true;
        }
        catch (Exception exception)
        {
            Log.Error("Could not go down; the normal death runs. " + exception);
            Abort(player);
            return false;
        }
    }

    private static void Abort(Player player)
    {
        Machine.Reset();
        Hold.Reset();
        GiveUpTracker.Reset();
        try
        {
            ClearDown(player);
        }
        catch (Exception exception)
        {
            Log.Debug("Clear on abort: " + exception.Message);
        }
        try
        {
            // An incomplete period must not survive as a countdown that no
            // longer has anything behind it.
            RemoveRecord(player);
        }
        catch (Exception exception)
        {
            Log.Error("Could not remove the downed record on abort: " + exception.Message);
        }
        try
        {
            if (player != null && player.m_nview.IsValid() && player.m_nview.IsOwner())
            {
                player.SetHealth(0f);
            }
        }
        catch (Exception exception)
        {
            Log.Debug("Health on abort: " + exception.Message);
        }
    }

    /// <summary>
    /// Ends the downed period and lets the game's death run on this very call.
    /// Used for give-up, for the time running out and for a hit while down.
    /// Returns false unless the death could be requested.
    /// </summary>
    private static bool DieNow(string reason)
    {
        // The machine has to accept the death request before anything else happens. Without a
        // downed period to end, this returns false and touches nothing.
        if (!Machine.RequestDeath())
        {
            return false;
        }
        Hold.Reset();
        GiveUpTracker.Reset();
        Player player = Player.m_localPlayer;
        Log.Info("Dying now: " + reason + ".");
        if (player == null)
        {
            return true;
        }
        try
        {
            // The shared down flag is cleared before the health drops, so other clients stop
            // offering a revive on a body that is about to die.
            ClearDown(player);
        }
        catch (Exception exception)
        {
            Log.Debug("Clear before death: " + exception.Message);
        }
        try
        {
            if (player.m_nview.IsValid() && player.m_nview.IsOwner())
            {
                // CheckDeath reads the last hit, so one must exist. The health is set to zero
                // first, so even if CheckDeath throws, the game's own update still finds a dead
                // player.
                EnsureLastHit(player);
                player.SetHealth(0f);
                player.CheckDeath();
            }
        }
        catch (Exception exception)
        {
            Log.Error("The immediate death call failed; the game's next update will finish it. " + exception.Message);
        }
        return true;
    }

    /// <summary>
    /// Bookkeeping after the game's own death has run for the local player:
    /// the record goes and the downed state is cleared.
    /// </summary>
    internal static void OnVanillaDeath(Player player)
    {
        if (player == null || player != Player.m_localPlayer)
        {
            return;
        }
        try
        {
            if (player.IsDead())
            {
                try
                {
                    RemoveRecord(player);
                }
                catch (Exception exception)
                {
                    Log.Error("Could not remove the downed record after the death: " + exception.Message);
                }
                Machine.NotifyVanillaDeath();
                Hold.Reset();
                GiveUpTracker.Reset();
                ClearDown(player);
                Log.Debug("The game's death ran (" + Machine.DeathsCompleted + " so far).");
            }
        }
        catch (Exception exception)
        {
            Log.Warning("Death bookkeeping failed: " + exception.Message);
        }
    }

    private static bool ReviveNow(Player reviver)
    {
        Player player = Player.m_localPlayer;
        if (_cfg == null || player == null)
        {
            return false;
        }
        double now = Time.time;
        if (!Machine.Revive(now, _cfg.ProtectionSecondsValue, _cfg.CooldownSecondsValue))
        {
            return false;
        }
        GiveUpTracker.Reset();
        try
        {
            // The record goes first, so a failure below cannot leave it behind.
            RemoveRecord(player);
        }
        catch (Exception exception)
        {
            Log.Error("Could not remove the downed record after the revive: " + exception.Message);
        }
        try
        {
            ClearDown(player);
            // The health after the revive comes from ReviveRules.ReviveHealth, using the maximum
            // health and the configured percentage.
            player.SetHealth(ReviveRules.ReviveHealth(player.GetMaxHealth(), _cfg.HealthPercentValue));
            string reviverName = reviver != null ? reviver.GetPlayerName() : null;
            player.Message(MessageHud.MessageType.Center, reviverName != null ? "You were revived by " + reviverName + "." : "You got up.");
            Log.Info("Revived" + (reviverName != null ? " by " + reviverName : "") + ".");
        }
        catch (Exception exception)
        {
            Log.Error("Revive bookkeeping failed; the player is up. " + exception);
        }
        return true;
    }

    private static void RPC_ReviveRequest(long sender, ZPackage pkg)
    {
        try
        {
            if (pkg == null || !FeatureOn)
            {
                return;
            }
            int protocol = pkg.ReadInt();
            if (protocol != 1)
            {
                Log.Debug("Dropped a revive request with protocol " + protocol + ".");
                return;
            }
            ZDOID reviverId = pkg.ReadZDOID();
            Player downed = Player.m_localPlayer;
            if (downed == null || !Machine.IsDowned)
            {
                Reply(sender, false, null);
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            GameObject peerObject = scene != null ? scene.FindInstance(reviverId) : null;
            Player reviver = peerObject != null ? peerObject.GetComponent<Player>() : null;
            if (reviver == null || reviver == downed)
            {
                Log.Debug("Dropped a revive request: no such reviver.");
                return;
            }
            // A request only counts when it comes from the client that owns the player it names as
            // reviver. Mismatched or unknown revivers get no answer.
            if (reviver.GetOwner() != sender)
            {
                Log.Warning("Dropped a revive request: " + sender + " is not the owner of the player it named.");
                return;
            }
            if (reviver.IsDead() || IsDownedZdo(reviver))
            {
                Log.Debug("Dropped a revive request: the reviver is dead or down.");
                Reply(sender, false, null);
                return;
            }
            float distance = Vector3.Distance(reviver.transform.position, downed.transform.position);
            // The owner allows 2 m more than the reviver's own range check, for movement while the
            // call is in flight. With a range of 3 m, up to 5 m is accepted here.
            if (!ReviveRules.Within(distance, _cfg.ReviveRangeValue + 2f))
            {
                Log.Debug("Dropped a revive request: the reviver is " + distance.ToString() + " m away.");
                Reply(sender, false, null);
                return;
            }
            // Requests that arrive within 0.25 s of going down are refused.
            if (Machine.SecondsDown(Time.time) < 0.25f)
            {
                Log.Debug("Dropped a revive request: too soon after going down.");
                Reply(sender, false, null);
                return;
            }
            bool done = ReviveNow(reviver);
            Reply(sender, done, done ? downed.GetPlayerName() : null);
        }
        catch (Exception exception)
        {
            Log.Warning("Dropped a malformed revive request: " + exception.Message);
        }
    }

    private static void Reply(long target, bool ok, string name)
    {
        try
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || target == 0L)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(ok);
            package.Write(name ?? "");
            rpc.InvokeRoutedRPC(target, _resultRpc, package);
        }
        catch (Exception exception)
        {
            Log.Debug("Could not send the revive answer: " + exception.Message);
        }
    }

    private static void RPC_ReviveResult(long sender, ZPackage pkg)
    {
        try
        {
            if (pkg == null || !FeatureOn)
            {
                return;
            }
            // An answer is only accepted when this client actually asked and
            // is still waiting for one.
            int protocol = pkg.ReadInt();
            if (protocol != 1)
            {
                return;
            }
            bool ok = pkg.ReadBool();
            string name = pkg.ReadString();
            if (Time.time > _pendingUntil)
            {
                Log.Debug("Ignored a revive answer that nobody asked for.");
                return;
            }
            // The window is closed after the first answer, so one request takes one answer.
            _pendingUntil = -100f;
            Player reviver = Player.m_localPlayer;
            if (reviver == null)
            {
                return;
            }
            if (ok)
            {
                // The name comes from another client and is cut to 40 characters before it is
                // shown.
                if (name != null && name.Length > ReviveRules.MaxNameLength)
                {
                    name = name.Substring(0, ReviveRules.MaxNameLength);
                }
                reviver.Message(MessageHud.MessageType.Center, string.IsNullOrEmpty(name)
                    ? "You revived them."
                    : "You revived " + name + ".");
            }
            else
            {
                Log.Debug("The revive was refused on the other side.");
            }
        }
        catch (Exception exception)
        {
            Log.Debug("Dropped a malformed revive answer: " + exception.Message);
        }
    }

    private static void UpdateGiveUp(double now)
    {
        GiveUpTracker.SetRequired(_cfg.GiveUpHoldSecondsValue);
        // True while no text entry has focus. The give-up key only counts then, and the tracker is
        // told whether input is usable.
        bool inputUsable = !TextEntryActive();
        // The tracker is given the time of going down as well as the current time.
        GiveUpStatus status = GiveUpTracker.Update(now, Machine.DownedAt, inputUsable && GiveUpKeyHeld(), inputUsable);
        if (status != GiveUpStatus.Completed)
        {
            return;
        }
        // The light notice goes out only when the death request was accepted.
        if (DieNow("looked into the light"))
        {
            AnnounceLight();
        }
    }

    private static void AnnounceLight()
    {
        Player player = Player.m_localPlayer;
        try
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "You looked into the light.", 0, null, false, true);
            }
        }
        catch (Exception exception)
        {
            Log.Debug("Light message: " + exception.Message);
        }
        try
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // The other players should be able to read the same line, without
            // a way to place text into their chat.
            string name = player != null ? ReviveRules.SanitizeName(player.GetPlayerName()) : null;
            if (rpc == null || _lightRpc == null || name == null)
            {
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(name);
            // Addressed to 0, every peer. The sender's own copy is dropped in RPC_LightChoice.
            rpc.InvokeRoutedRPC(0L, _lightRpc, package);
        }
        catch (Exception exception)
        {
            Log.Debug("Could not send the light notice: " + exception.Message);
        }
    }

    private static void RPC_LightChoice(long sender, ZPackage pkg)
    {
        try
        {
            if (pkg == null || !FeatureOn)
            {
                return;
            }
            // The sender has already shown the line for itself.
            if (sender == ZNet.GetUID())
            {
                return;
            }
            int protocol = pkg.ReadInt();
            if (protocol != 1)
            {
                return;
            }
            // The name is sanitized again on arrival, whatever the sender did.
            string name = ReviveRules.SanitizeName(pkg.ReadString());
            if (name == null)
            {
                return;
            }
            // The gate limits how often one sender's notice is shown.
            if (!LightGate.Allow(sender, Time.time))
            {
                return;
            }
            Player local = Player.m_localPlayer;
            if (local == null)
            {
                return;
            }
            local.Message(MessageHud.MessageType.TopLeft, name + " looked into the light.");
        }
        catch (Exception exception)
        {
            Log.Debug("Dropped a malformed light notice: " + exception.Message);
        }
    }

    internal static void UpdatePlayer(Player player)
    {
        if (_cfg == null || player == null)
        {
            return;
        }
        try
        {
            UpdateAiSkip(player);
            if (player == Player.m_localPlayer)
            {
                UpdateReviver(player);
            }
        }
        catch (Exception exception)
        {
            // A broken mod postfix must never take the game down; log it once.
            if (!_loggedReviverError)
            {
                _loggedReviverError = true;
                Log.Warning("Revive update failed (shown once): " + exception.Message);
            }
        }
    }

    private static bool _loggedReviverError;

    /// <summary>
    /// The flag is written only when a player joins or leaves the set. Players the mod never marked
    /// are not in the set, so their flag is left as it is.
    /// </summary>
    private static void UpdateAiSkip(Player player)
    {
        if (FeatureOn && IsDownedZdo(player))
        {
            // Set once, when the player is first seen down.
            if (Skipped.Add(player))
            {
                player.m_aiSkipTarget = true;
            }
        }
        else if (Skipped.Remove(player))
        {
            player.m_aiSkipTarget = false;
        }
    }

    private static void UpdateReviver(Player local)
    {
        // A player who is down, dying or dead cannot revive anyone, and any hold in progress is
        // dropped.
        if (!FeatureOn || Machine.State != LifeState.Alive || local.IsDead())
        {
            Hold.Reset();
            return;
        }
        Hold.SetRequired(_cfg.HoldSecondsValue);
        Player hovered = null;
        GameObject hover = local.GetHoverObject();
        if (hover != null)
        {
            hovered = hover.GetComponentInParent<Player>();
        }
        bool candidate = false;
        string target = null;
        // Holding only counts while the game takes input, and within the same range RequestRevive
        // checks again later.
        if (hovered != null
            && hovered != local
            && local.TakeInput()
            && IsDownedZdo(hovered)
            && !hovered.IsDead()
            && ReviveRules.Within(Vector3.Distance(local.transform.position, hovered.transform.position), _cfg.ReviveRangeValue))
        {
            candidate = true;
            // The network id is handed to the tracker, and HoverText compares Hold.Target against
            // it, so progress shows only on the body being held.
            target = hovered.GetZDOID().ToString();
        }
        HoldStatus status = Hold.Update(Time.time, ReviveKeyHeld(), candidate, target);
        if (status == HoldStatus.Completed)
        {
            // A completed hold only sends a request. The revive happens on the downed player's
            // client.
            RequestRevive(hovered);
        }
        else if (status == HoldStatus.Interrupted)
        {
            Log.Debug("The revive hold was cut.");
        }
    }

    /// <summary>Hover text for another player who is down, or null.</summary>
    internal static string HoverText(Player target)
    {
        if (_cfg == null || target == null || target == Player.m_localPlayer)
        {
            return null;
        }
        if (!FeatureOn || !IsDownedZdo(target) || target.IsDead())
        {
            return null;
        }
        Player local = Player.m_localPlayer;
        // The one shared builder is cleared before each use; ToString copies the text out.
        StringBuilder sb = Text;
        sb.Length = 0;
        sb.Append(target.GetHoverName()).Append(" is down (")
            .Append(ReviveRules.DisplaySeconds(SecondsLeftOn(target))).Append(" s)");
        if (local != null && Machine.State == LifeState.Alive && !local.IsDead())
        {
            if (ReviveRules.Within(Vector3.Distance(local.transform.position, target.transform.position), _cfg.ReviveRangeValue))
            {
                // "$KEY_Use" is a localization token, resolved by Localize at the end.
                string key = _cfg.ReviveKey.Value == KeyCode.None ? "$KEY_Use" : _cfg.ReviveKey.Value.ToString();
                sb.Append("\n[<color=yellow><b>").Append(key).Append("</b></color>] Hold to revive");
                if (Hold.Target == target.GetZDOID().ToString())
                {
                    sb.Append(" ").Append(ReviveRules.DisplayPercent(Hold.Progress)).Append("%");
                }
            }
            else
            {
                sb.Append("\nGet closer to revive");
            }
        }
        return Localize(sb.ToString());
    }

    /// <summary>Text shown to the downed player themselves, or null.</summary>
    internal static string DownedHudText()
    {
        if (_cfg == null || !Machine.IsDowned)
        {
            return null;
        }
        StringBuilder sb = Text;
        sb.Length = 0;
        sb.Append("You are down. ")
            .Append(ReviveRules.DisplaySeconds(Machine.SecondsLeft(Time.time))).Append(" s left.");
        sb.Append("\nA friend can revive you.");
        string key = _cfg.GiveUpKey.Value == KeyCode.None ? "$KEY_Use" : _cfg.GiveUpKey.Value.ToString();
        sb.Append("\nHold [<color=yellow><b>").Append(key).Append("</b></color>] to look into the light");
        float progress = GiveUpProgress;
        if (progress > 0f)
        {
            // A 12-character bar, shown only once the hold has started.
            sb.Append("\n").Append(ReviveRules.ProgressBar(progress, 12)).Append(" ").Append(ReviveRules.DisplayPercent(progress)).Append("%");
        }
        return Localize(sb.ToString());
    }

    private static string Localize(string text)
    {
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    /// <summary>
    /// True while the local player is down or a return is pending.
    /// </summary>
    internal static bool IsLocalDowned(Character character)
    {
        if (character == null || character != Player.m_localPlayer)
        {
            return false;
        }
        // A pending return counts as down, as well as the downed state itself.
        return Machine.State == LifeState.Downed || _returnPending;
    }

    /// <summary>
    /// True when a hit on this character should not be applied: the downed
    /// player and the instant after a revive.
    /// </summary>
    internal static bool IgnoreDamage(Character character)
    {
        if (!(character is Player player) || player != Player.m_localPlayer || _cfg == null)
        {
            return false;
        }
        try
        {
            // While down, invulnerability decides whether hits land. While alive, the protection
            // window after a revive does. In any other state, damage applies.
            if (Machine.State == LifeState.Downed)
            {
                return _cfg.Invulnerable.Value;
            }
            return Machine.State == LifeState.Alive && Machine.IsProtected(Time.time);
        }
        catch (Exception exception)
        {
            Log.Debug("Damage check failed: " + exception.Message);
            return false;
        }
    }

    private static void ReleaseControls(Player player)
    {
        player.m_autoRun = false;
        if (InventoryGui.instance != null && InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }
        try
        {
            player.StopDoodadControl();
        }
        catch (Exception exception)
        {
            Log.Debug("StopDoodadControl: " + exception.Message);
        }
        try
        {
            player.AttachStop();
        }
        catch (Exception exception)
        {
            Log.Debug("AttachStop: " + exception.Message);
        }
    }

    private static void HoldDown(Player player)
    {
        if (!player.m_nview.IsValid() || !player.m_nview.IsOwner())
        {
            return;
        }
        // A hit that still reaches a zero health with invulnerability off ends
        // the downed period, exactly as give-up and the timer do.
        if (!_cfg.Invulnerable.Value && player.GetHealth() <= 0f)
        {
            DieNow("a hit killed the downed player");
            return;
        }
        // Health is pinned at 1 each tick. The check avoids writing it again when it is already 1.
        if (!Mathf.Approximately(player.GetHealth(), 1f))
        {
            player.SetHealth(1f);
        }
        // The inventory is closed on every tick while down, not only when going down.
        if (InventoryGui.instance != null && InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }
    }

    private static bool IsUsable(Player player)
    {
        return player.m_nview != null
            && player.m_nview.IsValid()
            && player.m_nview.IsOwner()
            && !player.InCutscene()
            && !player.IsTeleporting();
    }

    private static bool FriendNear(Player self)
    {
        float radius = _cfg.FriendRadiusValue;
        Vector3 selfPos = self.transform.position;
        foreach (Player other in Player.GetAllPlayers())
        {
            // Dead, ghost-mode and downed players do not count as friends.
            if (other == null || other == self || other.IsDead() || other.InGhostMode() || IsDownedZdo(other))
            {
                continue;
            }
            if (ReviveRules.Within(Vector3.Distance(other.transform.position, selfPos), radius))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Deaths at the world's edge, self-inflicted deaths, some environment
    /// deaths and deaths far below the ground go straight to the normal death.
    /// </summary>
    private static bool RevivableCause(Player player)
    {
        HitData last = player.m_lastHit;
        // Without a last hit the cause is unknown, and the death is not caught.
        if (last == null)
        {
            return false;
        }
        switch (last.m_hitType)
        {
            case HitData.HitType.EdgeOfWorld:
            case HitData.HitType.Self:
            case HitData.HitType.AshlandsOcean:
            case HitData.HitType.AshlandsOcean + 1:
            case HitData.HitType.AshlandsOcean + 2:
                return false;
        }
        if (player.IsTeleporting() || player.InCutscene())
        {
            return false;
        }
        Vector3 pos = player.transform.position;
        // Far below the world, the normal death runs whatever the terrain says.
        if (pos.y < -100f)
        {
            return false;
        }
        float ground;
        // A margin of 2 m below the terrain is allowed. With ground at 30, a death below 28 goes
        // straight to the normal death.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out ground) && pos.y < ground - 2f)
        {
            // Well below the terrain.
            return false;
        }
        return true;
    }

    /// <summary>True while the give-up key is held.</summary>
    private static bool GiveUpKeyHeld()
    {
        // A test override wins over the keys.
        if (_giveUpHeldOverride.HasValue)
        {
            return _giveUpHeldOverride.Value;
        }
        KeyCode key = _cfg.GiveUpKey.Value;
        if (key != KeyCode.None)
        {
            return ZInput.GetKey(key);
        }
        // With no key set, the game's interact button or its gamepad counterpart is used.
        return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
    }

    private static bool ReviveKeyHeld()
    {
        // A key being held down to type chat text must not also start the
        // hold.
        if (TextEntryActive())
        {
            return false;
        }
        KeyCode key = _cfg.ReviveKey.Value;
        if (key != KeyCode.None)
        {
            return ZInput.GetKey(key);
        }
        // "Use" is the game's interact button (E by default).
        return ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
    }

    /// <summary>True while the player is typing into chat, the console or a name box.</summary>
    private static bool TextEntryActive()
    {
        return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible();
    }

    private static void PublishDown(Player player, float seconds)
    {
        ZDO zdo = player.m_nview.GetZDO();
        if (zdo == null || ZNet.instance == null)
        {
            return;
        }
        zdo.Set(_downKey, true);
        // The end is stored on the network clock, which all clients share, unlike the local
        // Time.time.
        zdo.Set(_endKey, ReviveRules.EndToMilliseconds(ZNet.instance.GetTimeSeconds(), seconds));
    }

    private static void ClearDown(Player player)
    {
        // Only the owning client writes the flag. On any other client this does nothing.
        if (player == null || player.m_nview == null || !player.m_nview.IsValid() || !player.m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = player.m_nview.GetZDO();
        if (zdo == null)
        {
            return;
        }
        zdo.Set(_downKey, false);
        zdo.Set(_endKey, 0L);
    }

    internal static bool IsDownedZdo(Player player)
    {
        if (player == null || _downKey == null || player.m_nview == null || !player.m_nview.IsValid())
        {
            return false;
        }
        ZDO zdo = player.m_nview.GetZDO();
        return zdo != null && zdo.GetBool(_downKey);
    }

    private static float SecondsLeftOn(Player player)
    {
        ZDO zdo = player.m_nview.GetZDO();
        if (zdo == null)
        {
            return 0f;
        }
        long endMilliseconds = zdo.GetLong(_endKey, 0L);
        // An end of 0 is the cleared value ClearDown writes, shown as no time left.
        if (endMilliseconds <= 0L || ZNet.instance == null)
        {
            return 0f;
        }
        return ReviveRules.SecondsLeft(ReviveRules.MillisecondsToSeconds(endMilliseconds), ZNet.instance.GetTimeSeconds());
    }
}
