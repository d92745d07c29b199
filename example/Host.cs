using System.Collections.Generic;
using PeldeBex.Revive;
using UnityEngine;

namespace Example;

/// <summary>
/// The host's part: loads the plugin the way BepInEx does, builds a stand-in world and runs its frames.
/// This machine is peer 1.
/// </summary>
public static class Host
{
    public const float FrameSeconds = 0.05f;
    private static readonly List<GameObject> World = new List<GameObject>();
    private static uint _nextId;

    /// <summary>Creates the plugin on a game object (Awake, OnEnable) and runs the frame that starts it.</summary>
    public static Plugin LoadPlugin()
    {
        Plugin plugin = new GameObject().AddComponent<Plugin>();
        Engine.Frame(FrameSeconds);
        return plugin;
    }

    /// <summary>A new world with one local player; the session starts (Game.Start) on the next frame.</summary>
    public static Player NewWorld(bool server, long worldId)
    {
        foreach (GameObject gameObject in World)
        {
            Object.Destroy(gameObject);
        }
        World.Clear();
        ZNet.m_uid = 1L;
        ZNet.m_connectionStatus = ZNet.ConnectionStatus.Connected;
        ZNet.instance = new ZNet { m_isServer = server, m_worldUID = worldId };
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZNetScene.instance = new ZNetScene();
        ZoneSystem.instance = new ZoneSystem();
        MessageHud.instance = new MessageHud();
        InventoryGui.instance = new InventoryGui();
        Chat.instance = new Chat();
        Localization.instance = new Localization();
        Localization.instance.m_words["$KEY_Use"] = "E";
        Player.m_localPlayer = AddPlayer(ZNet.m_uid, "Ada", new Vector3(0f, 0f, 0f));
        Spawn<Hud>();
        Spawn<Game>();
        return Player.m_localPlayer;
    }

    /// <summary>A player owned by the given peer.</summary>
    public static Player AddPlayer(long owner, string name, Vector3 position)
    {
        Player player = Spawn<Player>();
        player.m_name = name;
        player.transform.position = position;
        player.m_nview = new ZNetView { m_zdo = new ZDO { m_uid = new ZDOID(owner, ++_nextId), m_owner = owner } };
        return player;
    }

    /// <summary>Runs frames for the given game time, with the network clock moving along.</summary>
    public static void Run(float seconds)
    {
        for (float done = 0f; done < seconds - 0.001f; done += FrameSeconds)
        {
            ZNet.instance.m_netTime += FrameSeconds;
            Engine.Frame(FrameSeconds);
        }
    }

    private static T Spawn<T>() where T : MonoBehaviour, new()
    {
        GameObject gameObject = new GameObject();
        World.Add(gameObject);
        return gameObject.AddComponent<T>();
    }
}
