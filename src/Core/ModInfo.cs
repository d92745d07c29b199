namespace PeldeBex.Core;

/// <summary>The plugin's identity. Keys and call names start with the GUID, so another mod's cannot collide with them.</summary>
internal sealed class ModInfo
{
    public ModInfo(string guid, string name, string version)
    {
        Guid = guid;
        Name = name;
        Version = version;
    }

    public string Guid { get; }

    public string Name { get; }

    public string Version { get; }

    /// <summary>A key for the mod's own values on a network object.</summary>
    public string ZdoKey(string name)
    {
        return Guid + ".zdo." + name;
    }

    /// <summary>A name for one of the mod's network calls.</summary>
    public string RpcName(string name)
    {
        return Guid + ".rpc." + name;
    }
}
