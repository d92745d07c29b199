/*
 * Tests the plugin's core inside the stubbed world. The cases are a patch group that fails as a
 * whole, debug logging that follows its setting, the client's version handshake, and the server
 * sending its rules to matching clients. Each test first builds its world through TestWorld.
 * Results are read from ManualLogSource.Lines and from the calls recorded on each peer's rpc.
 */
using System;
using BepInEx.Logging;
using Example;
using HarmonyLib;
using PeldeBex.Core;
using Xunit;

namespace PeldeBex.Revive.Tests;

public class CoreTests
{
    [HarmonyPatch(typeof(Character), nameof(Character.InIntro))]
    private static class Patchable
    {
        private static void Postfix()
        {
        }
    }

    /// <summary>
    /// This names a method Character does not have, so Harmony cannot patch it and the whole group
    /// fails.
    /// </summary>
    [HarmonyPatch(typeof(Character), "NoSuchMethod")]
    private static class Unpatchable
    {
        private static void Postfix()
        {
        }
    }

    [Fact]
    public void GroupWithAnUnpatchableClassIsNotApplied()
    {
        _ = TestWorld.Plugin;
        PatchGroup group = PatchGroup.Apply(Plugin.Mod, "test", new Type[] { typeof(Patchable), typeof(Unpatchable) });
        Assert.False(group.Applied);
        // InIntro has no patch owner, which shows that Patchable, although it can be patched, was
        // not left applied once its group failed.
        Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), nameof(Character.InIntro))).Owners);
        Assert.Contains(ManualLogSource.Lines, line => line.StartsWith("[Error: PeldeBex Revive] The patch group test is off: Unpatchable failed."));
    }

    [Fact]
    public void DebugFollowsDebugLoggingAfterTheStart()
    {
        _ = TestWorld.Plugin;
        // The setting is flipped after the plugin has started, and each Log.Debug call follows the
        // value it finds at that moment.
        Plugin.Cfg.DebugLogging.Value = true;
        Log.Debug("debug on");
        Plugin.Cfg.DebugLogging.Value = false;
        Log.Debug("debug off");
        Assert.Contains("[Debug: PeldeBex Revive] debug on", ManualLogSource.Lines);
        Assert.DoesNotContain("[Debug: PeldeBex Revive] debug off", ManualLogSource.Lines);
    }

    [Fact]
    public void ClientHoldsASessionOnlyAfterAnEqualAnswer()
    {
        TestWorld.NewWorld(false, 42L);
        ZNetPeer server = new ZNetPeer();
        ZNet.instance.OnNewConnection(server);
        (string method, ZPackage version) = server.m_rpc.m_sent[0];
        Assert.Equal((Plugin.Mod.RpcName("Version"), "1.0.0"), (method, version.ReadString()));
        Assert.False(VersionHandshake.SessionActive);

        // A different version keeps the session off and logs the mismatch; the equal answer that
        // follows turns the session on.
        server.m_rpc.Receive(Plugin.Mod.RpcName("VersionAnswer"), TestWorld.Package("2.0.0"));
        Assert.False(VersionHandshake.SessionActive);
        Assert.Contains("[Error: PeldeBex Revive] The server has PeldeBex Revive 2.0.0, this client 1.0.0. The mod stays off here.", ManualLogSource.Lines);

        server.m_rpc.Receive(Plugin.Mod.RpcName("VersionAnswer"), TestWorld.Package("1.0.0"));
        Assert.True(VersionHandshake.SessionActive);
    }

    [Fact]
    public void ServerRulesReachAClientWithASessionUntilItLeaves()
    {
        TestWorld.NewServer();
        ZNetPeer stranger = new ZNetPeer();
        ZNetPeer client = new ZNetPeer();
        ZNet.instance.OnNewConnection(stranger);
        ZNet.instance.OnNewConnection(client);
        stranger.m_rpc.Receive(Plugin.Mod.RpcName("Version"), TestWorld.Package("0.9.0"));
        client.m_rpc.Receive(Plugin.Mod.RpcName("Version"), TestWorld.Package("1.0.0"));
        // Each peer got one call back after its version, and only client, whose version matched,
        // got a second.
        Assert.Single(stranger.m_rpc.m_sent);
        Assert.Equal(2, client.m_rpc.m_sent.Count);

        Plugin.Cfg.DownedSeconds.Value = 45f;
        // Running past a second with DownedSeconds at 45 sends one more call to client only. The
        // local value is then set back to 60, so the later 45 can only come from the server.
        Host.Run(1.1f);
        Plugin.Cfg.DownedSeconds.Value = 60f;
        Assert.Equal(3, client.m_rpc.m_sent.Count);
        Assert.Single(stranger.m_rpc.m_sent);

        // This machine now plays the client that receives those calls.
        TestWorld.NewWorld(false, 42L);
        ZNetPeer server = new ZNetPeer();
        ZNet.instance.OnNewConnection(server);
        foreach ((string method, ZPackage package) in client.m_rpc.m_sent)
        {
            server.m_rpc.Receive(method, package);
        }
        // Replaying client's recorded calls into this new client makes the server's 45 win over
        // the local 60.
        Assert.Equal(45f, Plugin.Cfg.DownedSecondsValue);

        TestWorld.NewWorld(false, 42L);
        // A new world without the handshake has no session, so the local 60 is read again.
        Assert.Equal(60f, Plugin.Cfg.DownedSecondsValue);
    }
}
