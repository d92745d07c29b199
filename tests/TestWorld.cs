using System.IO;
using BepInEx.Logging;
using Example;
using HarmonyLib;
using PeldeBex.Revive;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeBex.Revive.Tests;

/// <summary>
/// Patches and Plugin's statics last as long as the process, so the three starts run once, in this
/// order, and every other test uses the plugin of the normal start.
/// </summary>
internal static class TestWorld
{
    public static readonly bool DisabledPatchedNothing;
    public static readonly bool HeadlessHandshakeOnly;
    public static readonly Plugin Plugin;

    static TestWorld()
    {
        string config = Path.Combine("BepInEx", "config", "com.garletor.peldebex.revive.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "[General]\nEnabled = false\n");
        Plugin disabled = Host.LoadPlugin();
        File.Delete(config);
        DisabledPatchedNothing = ManualLogSource.Lines.Contains("[Info: PeldeBex Revive] Disabled in config. No patches, no RPCs.")
            && Plugin.Handshake == null && !Harmony.GetAllPatchedMethods().GetEnumerator().MoveNext();

        Application.isBatchMode = true;
        Plugin headless = Host.LoadPlugin();
        Application.isBatchMode = false;
        HeadlessHandshakeOnly = Plugin.Handshake.Applied && Plugin.Network == null && !Plugin.CoreApplied;
        new Harmony("tests").UnpatchAll(Plugin.Mod.Guid + ".Handshake");
        Object.Destroy(disabled.gameObject);
        Object.Destroy(headless.gameObject);

        Plugin = Host.LoadPlugin();
    }

    /// <summary>A fresh world hosted here, its session started, with default rules and no input.</summary>
    public static Player NewServer(long worldId = 42L)
    {
        Player local = NewWorld(true, worldId);
        Host.Run(Host.FrameSeconds);
        return local;
    }

    public static Player NewWorld(bool server, long worldId)
    {
        Plugin.Cfg.Invulnerable.Value = true;
        ZInput.m_buttons.Clear();
        return Host.NewWorld(server, worldId);
    }

    /// <summary>A fresh world whose local player went down from a lethal hit with Bob 5 m away.</summary>
    public static Player Downed()
    {
        Player local = NewServer();
        Friend(5f);
        Hit(local);
        return local;
    }

    public static Player Friend(float distance)
    {
        return Host.AddPlayer(2L, "Bob", new Vector3(distance, 0f, 0f));
    }

    public static void Hit(Character character, HitData.HitType type = HitData.HitType.EnemyHit)
    {
        character.Damage(new HitData { m_damage = 1000f, m_hitType = type });
    }

    public static bool Shown(string text)
    {
        return MessageHud.instance.m_shown.Contains(text);
    }

    public static ZPackage Package(params object[] values)
    {
        ZPackage package = new ZPackage();
        foreach (object value in values)
        {
            switch (value)
            {
                case int number: package.Write(number); break;
                case bool flag: package.Write(flag); break;
                case string text: package.Write(text); break;
                case ZDOID id: package.Write(id); break;
            }
        }
        return package;
    }
}
