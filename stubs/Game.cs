// Stand-in for the game's own classes (global namespace): only what the plugin, the example and the
// tests call. The host sets the world's state in the public fields; the methods do the game's
// plain work. Methods that the plugin's patches hook are never inlined, so Harmony can reach them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class HitData
{
    public enum HitType
    {
        Undefined,
        EnemyHit,
        EdgeOfWorld,
        Self,
        AshlandsOcean,
        AshlandsOceanNext,
        AshlandsOceanLast,
    }

    public HitType m_hitType;
    public float m_damage;
}

public class Character : MonoBehaviour
{
    public ZNetView m_nview;
    public HitData m_lastHit;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public bool m_dead;
    public bool m_aiSkipTarget;
    public bool m_autoRun;
    public bool m_attached;
    public bool m_doodadControl;
    public bool m_inCutscene;
    public bool m_teleporting;
    public bool m_intro;
    public bool m_ghostMode;
    public string m_name = "";

    /// <summary>Keeps the hit, lowers the health by its damage and checks for death.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_lastHit = hit;
        // Health drops here directly by the raw damage, unlike the game, which sends the hit to
        // the character's owner and applies resistances first.
        m_health -= hit.m_damage;
        CheckDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckDeath()
    {
        if (!IsDead() && GetHealth() <= 0f)
        {
            OnDeath();
        }
    }

    protected virtual void OnDeath()
    {
        m_dead = true;
    }

    public bool IsDead() => m_dead;

    public float GetHealth() => m_health;

    public void SetHealth(float health) => m_health = health;

    public float GetMaxHealth() => m_maxHealth;

    public long GetOwner() => m_nview.GetZDO().m_owner;

    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;

    public string GetHoverName() => m_name;

    public bool InCutscene() => m_inCutscene;

    public bool IsTeleporting() => m_teleporting;

    public bool InIntro() => m_intro;

    public bool InGhostMode() => m_ghostMode;

    public void AttachStop() => m_attached = false;

    public void StopDoodadControl() => m_doodadControl = false;

    public virtual void Message(MessageHud.MessageType type, string text)
    {
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public GameObject m_hovering;

    public static List<Player> GetAllPlayers() => s_players;

    private void Awake()
    {
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        base.OnDeath();
    }

    /// <summary>Input reaches the player unless chat has the focus.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        // Only chat focus is checked. The game also refuses input while menus, the console or text
        // input are open.
        return Chat.instance == null || !Chat.instance.HasFocus();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        return GetHoverName();
    }

    public string GetPlayerName() => m_name;

    public GameObject GetHoverObject() => m_hovering;

    /// <summary>Messages for the local player go to the HUD.</summary>
    public override void Message(MessageHud.MessageType type, string text)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, text);
        }
    }
}

public class Game : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class Hud : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center,
    }

    public static MessageHud instance;

    /// <summary>What the HUD showed, oldest first.</summary>
    public readonly List<string> m_shown = new List<string>();

    /// <summary>
    /// Only the text is recorded; the type and the other arguments are ignored, whereas the game
    /// draws the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null, bool first = false, bool second = false)
    {
        m_shown.Add(text);
    }
}

public class InventoryGui
{
    public static InventoryGui instance;
    public bool m_visible;

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Hide() => m_visible = false;
}

public class Chat
{
    public static Chat instance;
    public bool m_focus;

    public bool HasFocus() => m_focus;
}

public static class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class ZInput
{
    public static readonly HashSet<KeyCode> m_keys = new HashSet<KeyCode>();
    public static readonly HashSet<string> m_buttons = new HashSet<string>();

    public static bool GetKey(KeyCode key) => m_keys.Contains(key);

    public static bool GetButton(string name) => m_buttons.Contains(name);
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    /// <summary>Replaces each $token it knows by its word.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$\w+", match => m_words.TryGetValue(match.Value, out string word) ? word : match.Value);
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_groundHeight;

    public bool GetGroundHeight(Vector3 position, out float height)
    {
        // The position is ignored and the answer is always true with one fixed height, unlike the
        // game, which samples the ground at that point.
        height = m_groundHeight;
        return true;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public void Set(string name, bool value) => _values[name] = value;

    public void Set(string name, long value) => _values[name] = value;

    public bool GetBool(string name) => _values.TryGetValue(name, out object value) && (bool)value;

    public long GetLong(string name, long defaultValue) => _values.TryGetValue(name, out object value) ? (long)value : defaultValue;
}

public class ZNetView
{
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo != null && m_zdo.m_owner == ZNet.GetUID();

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene
{
    public static ZNetScene instance;
    public bool m_areaReady = true;

    /// <summary>The players are the networked objects of the stand-in world.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        // Only players are searched, while the game finds any networked instance by its id.
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player.m_nview != null && player.m_nview.IsValid() && player.m_nview.GetZDO().m_uid == id)
            {
                return player.gameObject;
            }
        }
        return null;
    }

    /// <summary>
    /// The position is ignored, so one flag stands for every area, whereas the game checks the
    /// zones around the point.
    /// </summary>
    public bool IsAreaReady(Vector3 position) => m_areaReady;
}

public class ZNet
{
    public enum ConnectionStatus
    {
        None,
        Connected,
    }

    public static ZNet instance;
    public static long m_uid;
    public static ConnectionStatus m_connectionStatus;
    public bool m_isServer;
    public long m_worldUID;
    public double m_netTime;

    public static long GetUID() => m_uid;

    public static ConnectionStatus GetConnectionStatus() => m_connectionStatus;

    public bool IsServer() => m_isServer;

    public long GetWorldUID() => m_worldUID;

    public double GetTimeSeconds() => m_netTime;

    /// <summary>The host hands over a new connection: on a client, the server's peer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
    }
}

public class ZNetPeer
{
    public readonly ZRpc m_rpc = new ZRpc();
}

/// <summary>One peer's own calls: what is sent is kept for the host, what the host hands in runs.</summary>
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    public readonly List<(string method, ZPackage package)> m_sent = new List<(string method, ZPackage package)>();

    public void Register(string method, Action<ZRpc, ZPackage> handler) => _handlers[method] = handler;

    public void Invoke(string method, ZPackage package) => m_sent.Add((method, new ZPackage(package.GetArray())));

    public void Receive(string method, ZPackage package)
    {
        if (_handlers.TryGetValue(method, out Action<ZRpc, ZPackage> handler))
        {
            handler(this, new ZPackage(package.GetArray()));
        }
    }
}

/// <summary>
/// Calls routed by peer id. A call to this peer or to everybody (0) runs here at once with this peer
/// as the sender; a call to another peer is kept for the host, who can hand in calls from others.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();
    public readonly List<(long target, string method, ZPackage package)> m_sent = new List<(long target, string method, ZPackage package)>();

    public void Register<T>(string method, Action<long, T> handler) where T : class
    {
        _handlers[method] = (sender, package) => handler(sender, package as T);
    }

    public void InvokeRoutedRPC(long target, string method, ZPackage package)
    {
        if (target != ZNet.GetUID())
        {
            m_sent.Add((target, method, new ZPackage(package.GetArray())));
        }
        if (target == ZNet.GetUID() || target == 0L)
        {
            Receive(ZNet.GetUID(), method, package);
        }
    }

    public void Receive(long sender, string method, ZPackage package)
    {
        if (_handlers.TryGetValue(method, out Action<long, ZPackage> handler))
        {
            handler(sender, new ZPackage(package.GetArray()));
        }
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public byte[] GetArray() => _stream.ToArray();

    public void Write(int value) => _writer.Write(value);

    public void Write(bool value) => _writer.Write(value);

    public void Write(float value) => _writer.Write(value);

    public void Write(string value) => _writer.Write(value);

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public int ReadInt() => _reader.ReadInt32();

    public bool ReadBool() => _reader.ReadBoolean();

    public float ReadSingle() => _reader.ReadSingle();

    public string ReadString() => _reader.ReadString();

    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
}
