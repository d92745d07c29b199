/*
 * End-to-end checks of the revive jobs: TestWorld builds a server world, places friends and lands
 * hits, Host.Run advances time in seconds, and ZRoutedRpc.instance records outgoing calls in
 * m_sent while Receive delivers incoming ones. Each test sets its world up first, then runs time
 * and checks health, death, ReviveControl state, MessageHud.instance.m_shown and log lines.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Revive.Tests;

/// <summary>The plugin's jobs, run from its start through the stand-in host.</summary>
public class JobTests
{
    /// <summary>
    /// Builds names with the plugin's own RpcName, so they match what it sends and listens for.
    /// </summary>
    private static string Rpc(string name) => Plugin.Mod.RpcName(name);

    [Fact]
    public void LethalHitWithAFriendNearDownsThePlayer()
    {
        // A friend at 5 units counts as near, so the hit leaves 1 health and sets both the ZDO
        // flag and the saved record.
        Player local = TestWorld.NewServer();
        TestWorld.Friend(5f);
        TestWorld.Hit(local);
        Assert.False(local.IsDead());
        Assert.Equal(1f, local.GetHealth());
        Assert.True(ReviveControl.IsDownedZdo(local));
        Assert.True(ReviveControl.HasDownedRecord);
        Assert.True(TestWorld.Shown("You are down. A friend can revive you."));
    }

    /// <summary>
    /// A friend at 100 units is out of range, and EdgeOfWorld is refused even with a friend at 5.
    /// </summary>
    [Theory]
    [InlineData(100f, HitData.HitType.EnemyHit)]
    [InlineData(5f, HitData.HitType.EdgeOfWorld)]
    public void LethalHitWithNobodyNearOrAnUnrevivableCauseKills(float friendDistance, HitData.HitType type)
    {
        Player local = TestWorld.NewServer();
        TestWorld.Friend(friendDistance);
        TestWorld.Hit(local, type);
        Assert.True(local.IsDead());
        Assert.False(ReviveControl.HasDownedRecord);
    }

    [Fact]
    public void DownedPlayerIsHeldUntilTheTimerEnds()
    {
        Player local = TestWorld.Downed();
        // After 1.5 s the shown 59 is 58.5 rounded up, and a further lethal hit still leaves 1
        // health.
        Host.Run(1.5f);
        TestWorld.Hit(local);
        Assert.Equal(1f, local.GetHealth());
        Assert.False(local.TakeInput());
        Assert.StartsWith("You are down. 59 s left.\nA friend can revive you.\nHold [<color=yellow><b>E</b></color>] to look into the light",
            MessageHud.instance.m_shown[^1]);
        // Sixty more seconds passes the end, so this death comes from the timer, as the log line
        // shows.
        Host.Run(60f);
        Assert.True(local.IsDead());
        Assert.Contains("[Info: PeldeBex Revive] Dying now: the timer ended.", ManualLogSource.Lines);
    }

    [Fact]
    public void LethalHitWhileDownKillsWithInvulnerableOff()
    {
        Player local = TestWorld.Downed();
        Plugin.Cfg.Invulnerable.Value = false;
        TestWorld.Hit(local);
        Assert.True(local.IsDead());
        Assert.False(ReviveControl.IsDownedZdo(local));
    }

    [Fact]
    public void HoldingTheGiveUpKeyLooksIntoTheLight()
    {
        Player local = TestWorld.Downed();
        // The key is pressed only after going down; one held from before would first need letting
        // go.
        Host.Run(0.5f);
        ZInput.m_buttons.Add("Use");
        Host.Run(1f);
        Assert.False(local.IsDead());
        // Dead after 2.2 s of holding; the notice goes to every peer as target 0L, and no
        // third-person notice about the local player is shown locally.
        Host.Run(1.2f);
        Assert.True(local.IsDead());
        Assert.True(TestWorld.Shown("You looked into the light."));
        Assert.Contains(ZRoutedRpc.instance.m_sent, call => call.target == 0L && call.method == Rpc("LightChoice"));
        Assert.DoesNotContain(MessageHud.instance.m_shown, text => text.EndsWith("looked into the light.") && text.StartsWith("Ada"));
    }

    [Fact]
    public void AnotherPlayersLightNoticeIsShownOncePerGap()
    {
        TestWorld.NewServer();
        for (int i = 0; i < 2; i++)
        {
            // The same sender reports twice at once, yet only one notice appears; the name loses
            // its angle brackets and newline.
            ZRoutedRpc.instance.Receive(2L, Rpc("LightChoice"), TestWorld.Package(1, "<b>Bob</b>\n"));
        }
        Assert.Single(MessageHud.instance.m_shown, "bBob/b looked into the light.");
    }

    [Fact]
    public void OwnerRevivesOnAValidRequestOnly()
    {
        Player local = TestWorld.NewServer();
        Player bob = TestWorld.Friend(10f);
        TestWorld.Hit(local);
        Host.Run(0.5f);
        // From too far, and from a peer that does not own the player it names.
        ZRoutedRpc.instance.Receive(2L, Rpc("ReviveRequest"), TestWorld.Package(1, bob.GetZDOID()));
        bob.transform.position = new Vector3(2f, 0f, 0f);
        ZRoutedRpc.instance.Receive(3L, Rpc("ReviveRequest"), TestWorld.Package(1, bob.GetZDOID()));
        Assert.True(ReviveControl.IsDowned);

        // Only peer 2's request from 2 units revives, restoring 25 health and answering peer 2
        // with 1, true and the local player's name.
        ZRoutedRpc.instance.Receive(2L, Rpc("ReviveRequest"), TestWorld.Package(1, bob.GetZDOID()));
        Assert.False(ReviveControl.IsDowned);
        Assert.Equal(25f, local.GetHealth());
        Assert.True(TestWorld.Shown("You were revived by Bob."));
        (long target, string method, ZPackage answer) = ZRoutedRpc.instance.m_sent[^1];
        Assert.Equal((2L, Rpc("ReviveResult")), (target, method));
        Assert.Equal((1, true, "Ada"), (answer.ReadInt(), answer.ReadBool(), answer.ReadString()));

        // Protected for a moment, then within the cooldown a lethal hit is the death.
        TestWorld.Hit(local);
        // The hit just after reviving left 25 health; 6 s on, protection is over but the cooldown
        // is not, so the next hit kills.
        Assert.Equal(25f, local.GetHealth());
        Host.Run(6f);
        TestWorld.Hit(local);
        Assert.True(local.IsDead());
    }

    [Fact]
    public void ReviverHoldsTheKeyAndAsksTheOwner()
    {
        Player local = TestWorld.NewServer();
        Player bob = TestWorld.Friend(2f);
        // Downs the friend on its ZDO; DownEnd is network time in milliseconds, 30 s ahead.
        bob.m_nview.GetZDO().Set(Plugin.Mod.ZdoKey("IsDown"), true);
        bob.m_nview.GetZDO().Set(Plugin.Mod.ZdoKey("DownEnd"), (long)((ZNet.instance.GetTimeSeconds() + 30.0) * 1000.0));
        local.m_hovering = bob.gameObject;
        Assert.Equal("Bob is down (30 s)\n[<color=yellow><b>E</b></color>] Hold to revive", bob.GetHoverText());
        ZInput.m_buttons.Add("Use");
        // By 1.5 s of holding Use a percentage shows; by 3.5 s the hold completes and a
        // ReviveRequest naming the local ZDOID goes to peer 2.
        Host.Run(1.5f);
        Assert.Matches(@"Hold to revive \d+%$", bob.GetHoverText());
        Host.Run(2f);
        (long target, string method, ZPackage request) = ZRoutedRpc.instance.m_sent[^1];
        Assert.Equal((2L, Rpc("ReviveRequest"), 1, local.GetZDOID()), (target, method, request.ReadInt(), request.ReadZDOID()));

        ZRoutedRpc.instance.Receive(2L, Rpc("ReviveResult"), TestWorld.Package(1, true, "Bob"));
        Assert.True(TestWorld.Shown("You revived Bob."));
    }

    [Fact]
    public void MonstersSkipADownedPlayerUntilTheyAreUp()
    {
        Player local = TestWorld.Downed();
        // Each check runs one frame first, so the state change has reached the flag.
        Host.Run(Host.FrameSeconds);
        Assert.True(local.m_aiSkipTarget);
        ReviveControl.CompleteReviveLocal();
        Host.Run(Host.FrameSeconds);
        Assert.False(local.m_aiSkipTarget);
    }

    [Fact]
    public void DownedPeriodResumesAfterLoggingBackInToTheSameWorld()
    {
        Player local = TestWorld.Downed();
        Host.Run(10f);
        // The same dictionary is handed to every LogIn, so what the plugin stores carries across
        // worlds.
        Dictionary<string, string> character = local.m_customData;

        // Another world leaves the record alone.
        LogIn(43L, character, true);
        // World 43 is not the record's world, so nothing resumes and its three entries stay.
        Assert.False(ReviveControl.IsDowned);
        Assert.Equal(3, character.Count);

        local = LogIn(42L, character, true);
        Assert.True(ReviveControl.IsDowned);
        Assert.True(TestWorld.Shown("You are still down."));
        Assert.InRange(ReviveControl.SecondsLeft, 45f, 50f);

        // Nobody near: the resumed period ends in the death.
        local = LogIn(42L, character, false);
        Assert.True(local.IsDead());
        Assert.False(ReviveControl.HasDownedRecord);
    }

    private static Player LogIn(long worldId, Dictionary<string, string> character, bool friend)
    {
        // A fresh world with the given id; the half-second run lets the plugin act on the login.
        Player local = TestWorld.NewWorld(true, worldId);
        local.m_customData = character;
        if (friend)
        {
            TestWorld.Friend(5f);
        }
        Host.Run(0.5f);
        return local;
    }

    [Fact]
    public void DisablingThePluginWhileDownKillsAndEnablingAllowsGoingDownAgain()
    {
        Player local = TestWorld.Downed();
        // Disabling while down kills at once; after re-enabling and a manual reset, a lethal hit
        // downs again.
        TestWorld.Plugin.enabled = false;
        Assert.True(local.IsDead());
        TestWorld.Plugin.enabled = true;
        local.m_dead = false;
        local.m_health = 100f;
        TestWorld.Hit(local);
        Assert.True(ReviveControl.IsDowned);
    }
}
