/*
 * Unit checks of the rule types on their own, with times passed in as plain seconds:
 * DownedMachine's states and refusals, the two key holds, the per-sender MessageGate, ReturnGate,
 * the down record's encoding and decision, and ReviveRules' edge values.
 */
using Xunit;

namespace PeldeBex.Revive.Tests;

public class RuleTests
{
    [Fact]
    public void DownedMachineRefusesForEachReasonInOrder()
    {
        DownedMachine machine = new DownedMachine();
        // Each case turns off one flag: the second gives NotUsable, the fourth CauseNotRevivable,
        // the third NobodyNear.
        Assert.Equal(DownRefusal.NotUsable, machine.CanDown(0, false, true, true));
        Assert.Equal(DownRefusal.CauseNotRevivable, machine.CanDown(0, true, true, false));
        Assert.Equal(DownRefusal.NobodyNear, machine.CanDown(0, true, false, true));
        Assert.True(machine.BeginDown(0, 10f));
        Assert.Equal(DownRefusal.NotAlive, machine.CanDown(1, true, true, true));
        // Revived at 1 with a 30 s cooldown, so it is still cooling down at 30 and allowed again
        // at 31.
        Assert.True(machine.Revive(1, 5f, 30f));
        Assert.Equal(DownRefusal.CoolingDown, machine.CanDown(30, true, true, true));
        Assert.Equal(DownRefusal.None, machine.CanDown(31, true, true, true));
    }

    [Fact]
    public void DownedMachineMovesThroughItsStates()
    {
        DownedMachine machine = new DownedMachine();
        Assert.False(machine.RequestDeath());
        // Down at 100 for 10 s: a second begin is refused, 4 s are left at 106, and it expires
        // exactly at 110.
        Assert.True(machine.BeginDown(100, 10f));
        Assert.False(machine.BeginResume(100, 10f));
        Assert.Equal(4f, machine.SecondsLeft(106));
        Assert.False(machine.Expired(109.9));
        Assert.True(machine.Expired(110));
        Assert.True(machine.RequestDeath());
        // Once a death is pending, revives are refused until NotifyVanillaDeath returns it to
        // Alive and counts the death.
        Assert.Equal(LifeState.DeathPending, machine.State);
        Assert.False(machine.Revive(111, 5f, 30f));
        machine.NotifyVanillaDeath();
        Assert.Equal((LifeState.Alive, 1), (machine.State, machine.DeathsCompleted));
        Assert.True(machine.BeginResume(200, 3f));
        // Revived at 201 with 5 s of protection, so it is protected at 205.9 but not at 206.
        Assert.True(machine.Revive(201, 5f, 30f));
        Assert.True(machine.IsProtected(205.9));
        Assert.False(machine.IsProtected(206));
    }

    [Fact]
    public void HoldCompletesOnceAndBreaksOnLettingGoOrAnotherTarget()
    {
        HoldTracker hold = new HoldTracker(3f);
        // A 3 s hold on target a is half done at 1.5 and completes at 3. Still held afterwards it
        // stays Idle; only a release and a new press start again.
        Assert.Equal(HoldStatus.Holding, hold.Update(0, true, true, "a"));
        Assert.Equal(HoldStatus.Holding, hold.Update(1.5, true, true, "a"));
        Assert.Equal(0.5f, hold.Progress);
        Assert.Equal(HoldStatus.Completed, hold.Update(3, true, true, "a"));
        Assert.Equal(HoldStatus.Idle, hold.Update(4, true, true, "a"));
        Assert.Equal(HoldStatus.Idle, hold.Update(5, false, true, "a"));
        Assert.Equal(HoldStatus.Holding, hold.Update(6, true, true, "a"));
        // Switching target breaks the hold and clears Target; letting go mid-hold also breaks it.
        Assert.Equal(HoldStatus.Interrupted, hold.Update(7, true, true, "b"));
        Assert.Null(hold.Target);
        Assert.Equal(HoldStatus.Holding, hold.Update(8, true, true, "b"));
        Assert.Equal(HoldStatus.Interrupted, hold.Update(9, false, true, "b"));
    }

    [Fact]
    public void GiveUpKeyHeldFromBeforeGoingDownMustBeLetGo()
    {
        GiveUpHold hold = new GiveUpHold(2f);
        // Down since 10 with the key already held, it stays idle even past 2 s, and a false fourth
        // flag at 14 does not count as letting go; only the release at 16 arms it, so the hold
        // runs from 17 to 19.
        Assert.Equal(GiveUpStatus.Idle, hold.Update(10, 10, true, true));
        Assert.Equal(GiveUpStatus.Idle, hold.Update(13, 10, true, true));
        Assert.Equal(GiveUpStatus.Idle, hold.Update(14, 10, true, false));
        Assert.Equal(GiveUpStatus.Idle, hold.Update(15, 10, true, true));
        Assert.Equal(GiveUpStatus.Idle, hold.Update(16, 10, false, true));
        Assert.Equal(GiveUpStatus.Holding, hold.Update(17, 10, true, true));
        Assert.Equal(GiveUpStatus.Completed, hold.Update(19, 10, true, true));
    }

    [Fact]
    public void MessageGateLimitsEachSender()
    {
        MessageGate gate = new MessageGate();
        // Sender 2 is refused 4 s after its last allowed message but allowed at 5; sender 3 is
        // counted apart, and Clear forgets all senders.
        Assert.True(gate.Allow(2, 0f));
        Assert.False(gate.Allow(2, 4f));
        Assert.True(gate.Allow(3, 4f));
        Assert.True(gate.Allow(2, 5f));
        gate.Clear();
        Assert.True(gate.Allow(2, 6f));
    }

    [Fact]
    public void ReturnGateGoesWaitsGivesUpAndStartsAfreshForAnotherCharacter()
    {
        ReturnGate gate = new ReturnGate();
        // First seen at 0, the gate waits on either missing condition at 10 and gives up by 60.
        gate.Observe(1, 0);
        Assert.Equal(ReturnReadiness.WaitForPlayer, gate.Evaluate(10, true, true, false));
        Assert.Equal(ReturnReadiness.WaitForArea, gate.Evaluate(10, false, true, false));
        Assert.Equal(ReturnReadiness.Go, gate.Evaluate(10, true, true, true));
        Assert.Equal(ReturnReadiness.GiveUp, gate.Evaluate(60, false, true, false));
        gate.MarkDone();
        // Done stays for the same character; a new one restarts the gate and goes at once, even
        // with every flag false.
        gate.Observe(1, 70);
        Assert.True(gate.IsDone);
        gate.Observe(2, 70);
        Assert.False(gate.IsDone);
        Assert.Equal(ReturnReadiness.Go, gate.Evaluate(71, false, false, false));
    }

    [Fact]
    public void RecordParsesToFourStatuses()
    {
        Assert.Equal(RecordStatus.Missing, DownRecordCodec.Parse(null, null, null, out _));
        // A record with no fields is Missing, version 2 is UnknownVersion, and a missing seconds
        // field or an unparsable world is Unreadable.
        Assert.Equal(RecordStatus.UnknownVersion, DownRecordCodec.Parse("2", "42", "1", out _));
        Assert.Equal(RecordStatus.Unreadable, DownRecordCodec.Parse("1", "42", null, out _));
        Assert.Equal(RecordStatus.Unreadable, DownRecordCodec.Parse("1", "x", "1", out _));
        string seconds = DownRecordCodec.EncodeSeconds(12.5f);
        // Encoding and parsing round-trip a negative world id and fractional seconds.
        Assert.Equal(RecordStatus.Valid, DownRecordCodec.Parse(DownRecordCodec.EncodeVersion(), DownRecordCodec.EncodeWorld(-42L), seconds, out DownRecord record));
        Assert.Equal(new DownRecord(-42L, 12.5f), record);
    }

    [Fact]
    public void RecordIsResumedOnlyInItsOwnWorldOnceAllIsKnown()
    {
        DownRecord record = new DownRecord(42L, 10f);
        // Resumes only with a record, both flags true and the same nonzero world id.
        Assert.Equal(ReturnAction.NoRecord, DownRecordCodec.Decide(null, 42L, true, true));
        Assert.Equal(ReturnAction.LeaveAlone, DownRecordCodec.Decide(record, 42L, false, true));
        Assert.Equal(ReturnAction.LeaveAlone, DownRecordCodec.Decide(record, 42L, true, false));
        Assert.Equal(ReturnAction.LeaveAlone, DownRecordCodec.Decide(record, 0L, true, true));
        Assert.Equal(ReturnAction.LeaveAlone, DownRecordCodec.Decide(record, 43L, true, true));
        Assert.Equal(ReturnAction.Resume, DownRecordCodec.Decide(record, 42L, true, true));
    }

    [Fact]
    public void RulesHoldAtTheirEdges()
    {
        Assert.True(ReviveRules.Within(3f, 3f));
        // Distance is inclusive at the limit.
        Assert.False(ReviveRules.Within(3.01f, 3f));
        // Seconds round up and stop at 0; percent rounds down and stops at 100.
        Assert.Equal((2, 0), (ReviveRules.DisplaySeconds(1.01f), ReviveRules.DisplaySeconds(-1f)));
        Assert.Equal((99, 100), (ReviveRules.DisplayPercent(0.999f), ReviveRules.DisplayPercent(2f)));
        // Half of the 12 cells fill with # and the rest with -.
        Assert.Equal("######------", ReviveRules.ProgressBar(0.5f, 12));
        // Trims, drops angle brackets, newlines and control characters, gives null when nothing is
        // left, and caps the length at 40.
        Assert.Equal("bBob/b x", ReviveRules.SanitizeName(" <b>Bob</b>\n x\u0007 "));
        Assert.Null(ReviveRules.SanitizeName("<>\n"));
        Assert.Equal(40, ReviveRules.SanitizeName(new string('a', 50)).Length);
        // Resume seconds are clamped to 0 through 60; revive health comes out as 1 and 25 for
        // these inputs.
        Assert.Equal((60f, 0f), (ReviveRules.ResumeSeconds(90f, 60f), ReviveRules.ResumeSeconds(-5f, 60f)));
        Assert.Equal((1f, 25f), (ReviveRules.ReviveHealth(2f, 10f), ReviveRules.ReviveHealth(100f, 25f)));
        // An end at 100 + 10 = 110 s, stored as 110000 ms, leaves 7.5 s at 102.5.
        Assert.Equal(7.5f, ReviveRules.SecondsLeft(ReviveRules.MillisecondsToSeconds(ReviveRules.EndToMilliseconds(100.0, 10f)), 102.5));
    }
}
