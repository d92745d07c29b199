using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace PeldeBex.Core;

/// <summary>
/// The server's rules. The server sends their values to each client after a good handshake and
/// again when one changes; a client uses what it received while its session lasts.
/// </summary>
internal sealed class SyncedConfig
{
    private readonly string _valuesRpc;
    private readonly List<ConfigEntry<float>> _entries = new List<ConfigEntry<float>>();
    private readonly Dictionary<string, float> _received = new Dictionary<string, float>();
    private readonly List<ZRpc> _clients = new List<ZRpc>();
    private readonly List<float> _sent = new List<float>();
    private float _nextCheck;

    public SyncedConfig(ModInfo mod, ConfigFile config)
    {
        _valuesRpc = mod.RpcName("SyncedConfig");
    }

    /// <summary>Adds a setting that the server decides.</summary>
    public void Add(ConfigEntry<float> entry)
    {
        _entries.Add(entry);
    }

    /// <summary>The value in force: the server's during a session, else this machine's own.</summary>
    public float Get(ConfigEntry<float> entry)
    {
        return VersionHandshake.SessionActive && !ZNet.instance.IsServer() && _received.TryGetValue(entry.Definition.Key, out float value) ? value : entry.Value;
    }

    /// <summary>On the server, sends the values to every client with a session when one changed.</summary>
    public void Tick(float unscaledTime)
    {
        if (unscaledTime < _nextCheck || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        _nextCheck = unscaledTime + 1f;
        List<float> now = _entries.ConvertAll(entry => entry.Value);
        if (now.SequenceEqual(_sent))
        {
            return;
        }
        _sent.Clear();
        _sent.AddRange(now);
        foreach (ZRpc client in _clients)
        {
            Send(client);
        }
    }

    /// <summary>Server: a client passed the handshake; it gets the values now and on each change.</summary>
    public void AddClient(ZRpc client)
    {
        _clients.Add(client);
        Send(client);
    }

    /// <summary>Client: forgets the last server's values and takes them from this connection.</summary>
    public void Listen(ZRpc server)
    {
        _received.Clear();
        server.Register(_valuesRpc, Receive);
    }

    private void Send(ZRpc client)
    {
        ZPackage package = new ZPackage();
        package.Write(_entries.Count);
        foreach (ConfigEntry<float> entry in _entries)
        {
            package.Write(entry.Definition.Key);
            package.Write(entry.Value);
        }
        client.Invoke(_valuesRpc, package);
    }

    private void Receive(ZRpc server, ZPackage package)
    {
        int count = package.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = package.ReadString();
            _received[key] = package.ReadSingle();
        }
        Log.Info("Took " + count + " rules from the server.");
    }
}
