/*
 * Binds every setting to the config file. The on/off switches and the two keys are read only from
 * this machine. Each of the eight numbers goes through Rule, which also registers its entry with
 * _synced, so the matching ...Value getter asks _synced.Get for it. Code that must obey the server
 * reads the ...Value getters, while an entry's own Value always holds the local number.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PeldeBex.Core;

/// <summary>
/// The plugin's settings. The eight numbers are the server's rules: each ...Value property gives
/// the server's value while this client holds a session with it, else this machine's own.
/// </summary>
internal sealed class ModConfig
{
    private readonly SyncedConfig _synced;

    public ModConfig(ConfigFile config, SyncedConfig synced)
    {
        // This is assigned before the Rule calls below because Rule adds each entry to _synced.
        _synced = synced;
        Enabled = config.Bind("General", "Enabled", true, "Turns the plugin on. Read once, at start.");
        DebugLogging = config.Bind("General", "DebugLogging", false, "Writes debug lines to the log.");
        ReviveEnabled = config.Bind("Revive", "ReviveEnabled", true, "Lets a lethal blow down the player instead of killing them.");
        Invulnerable = config.Bind("Revive", "Invulnerable", true, "Hits are ignored while down; when off, a lethal hit while down is the death.");
        ReviveKey = config.Bind("Revive", "ReviveKey", KeyCode.None, "Key held to revive a friend; None uses the game's Use button.");
        GiveUpKey = config.Bind("Revive", "GiveUpKey", KeyCode.None, "Key held to look into the light; None uses the game's Use button.");
        DownedSeconds = Rule(config, "DownedSeconds", 60f, "Seconds a player stays down before the death.");
        ReviveRange = Rule(config, "ReviveRange", 3f, "Meters within which a friend can revive.");
        HoldSeconds = Rule(config, "HoldSeconds", 3f, "Seconds the revive key is held.");
        FriendRadius = Rule(config, "FriendRadius", 30f, "Meters within which a friend must be for the player to go down.");
        ProtectionSeconds = Rule(config, "ProtectionSeconds", 5f, "Seconds without damage after a revive.");
        CooldownSeconds = Rule(config, "CooldownSeconds", 60f, "Seconds after a revive in which a lethal blow is the death.");
        HealthPercent = Rule(config, "HealthPercent", 25f, "Percent of the maximum health a revive gives.");
        GiveUpHoldSeconds = Rule(config, "GiveUpHoldSeconds", 2f, "Seconds the give-up key is held.");
    }

    public ConfigEntry<bool> Enabled { get; }
    public ConfigEntry<bool> DebugLogging { get; }
    public ConfigEntry<bool> ReviveEnabled { get; }
    public ConfigEntry<bool> Invulnerable { get; }
    public ConfigEntry<KeyCode> ReviveKey { get; }
    public ConfigEntry<KeyCode> GiveUpKey { get; }
    public ConfigEntry<float> DownedSeconds { get; }
    public ConfigEntry<float> ReviveRange { get; }
    public ConfigEntry<float> HoldSeconds { get; }
    public ConfigEntry<float> FriendRadius { get; }
    public ConfigEntry<float> ProtectionSeconds { get; }
    public ConfigEntry<float> CooldownSeconds { get; }
    public ConfigEntry<float> HealthPercent { get; }
    public ConfigEntry<float> GiveUpHoldSeconds { get; }

    /// <summary>
    /// These are read on every use and never cached, so a session that starts or ends changes the
    /// next read. In the tests a client with a session reads 45 from the server, and after a new
    /// world it reads the local 60 again.
    /// </summary>
    public float DownedSecondsValue => _synced.Get(DownedSeconds);
    public float ReviveRangeValue => _synced.Get(ReviveRange);
    public float HoldSecondsValue => _synced.Get(HoldSeconds);
    public float FriendRadiusValue => _synced.Get(FriendRadius);
    public float ProtectionSecondsValue => _synced.Get(ProtectionSeconds);
    public float CooldownSecondsValue => _synced.Get(CooldownSeconds);
    public float HealthPercentValue => _synced.Get(HealthPercent);
    public float GiveUpHoldSecondsValue => _synced.Get(GiveUpHoldSeconds);

    /// <summary>
    /// A rule is bound in the same Revive section as the local revive settings. It is therefore an
    /// ordinary file setting that is also registered with _synced, and the entry returned is the
    /// same object that was registered.
    /// </summary>
    private ConfigEntry<float> Rule(ConfigFile config, string key, float value, string description)
    {
        ConfigEntry<float> entry = config.Bind("Revive", key, value, description);
        _synced.Add(entry);
        return entry;
    }
}
