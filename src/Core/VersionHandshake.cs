using System;
using HarmonyLib;

namespace PeldeBex.Core;

/// <summary>
/// Lets the mod act only in a session whose server has the same version. A server holds one as soon
/// as its network is up; a client once the server has answered the handshake with an equal version.
/// </summary>
internal static class VersionHandshake
{
    private static ModInfo _mod;
    private static SyncedConfig _synced;
    private static string _versionRpc;
    private static string _answerRpc;
    private static ZNet _sessionNet;

    /// <summary>The Harmony classes of the handshake.</summary>
    public static readonly Type[] PatchClasses = { typeof(NewConnectionPatch) };

    public static void Init(ModInfo mod, SyncedConfig synced)
    {
        _mod = mod;
        _synced = synced;
        _versionRpc = mod.RpcName("Version");
        _answerRpc = mod.RpcName("VersionAnswer");
    }

    /// <summary>
    /// A client's session belongs to the network it was made on, so leaving the world ends it and the
    /// next world starts without one.
    /// </summary>
    public static bool SessionActive
    {
        get
        {
            ZNet net = ZNet.instance;
            return net != null && (net.IsServer() || net == _sessionNet);
        }
    }

    private static void OnNewConnection(ZNetPeer peer)
    {
        if (ZNet.instance.IsServer())
        {
            peer.m_rpc.Register(_versionRpc, RPC_Version);
            return;
        }
        peer.m_rpc.Register(_answerRpc, RPC_Answer);
        _synced.Listen(peer.m_rpc);
        ZPackage package = new ZPackage();
        package.Write(_mod.Version);
        peer.m_rpc.Invoke(_versionRpc, package);
    }

    private static void RPC_Version(ZRpc client, ZPackage package)
    {
        string theirs = package.ReadString();
        ZPackage answer = new ZPackage();
        answer.Write(_mod.Version);
        client.Invoke(_answerRpc, answer);
        if (theirs != _mod.Version)
        {
            Log.Error("A client has " + _mod.Name + " " + theirs + ", this server " + _mod.Version + ". It gets no session.");
            return;
        }
        _synced.AddClient(client);
    }

    private static void RPC_Answer(ZRpc server, ZPackage package)
    {
        string theirs = package.ReadString();
        if (theirs != _mod.Version)
        {
            Log.Error("The server has " + _mod.Name + " " + theirs + ", this client " + _mod.Version + ". The mod stays off here.");
            return;
        }
        _sessionNet = ZNet.instance;
        Log.Info("The server has the same version; the session is on.");
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class NewConnectionPatch
    {
        private static void Postfix(ZNetPeer peer)
        {
            OnNewConnection(peer);
        }
    }
}
