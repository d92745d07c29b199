/*
 * Sets up the mod's identity, synced config and logging in Awake, then in Start applies patch
 * groups only when the mod is enabled. The handshake group must succeed before anything else is
 * patched. Headless runs stop after it and keep only config sync. On a graphical client,
 * ReviveControl is initialised before its patches, and Update drives config sync and revive
 * control each frame.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using PeldeBex.Core;
using PeldeBex.Revive.Patches;

namespace PeldeBex.Revive
{
    /// <summary>
    /// Entry point. Sets up config and logging, then applies the patch groups in order. Going down is
    /// only patched once the revive messages and reviving are in place, so a half-patched game never
    /// leaves a player downed with no way back up.
    /// </summary>
    [BepInPlugin("com.garletor.peldebex.revive", "PeldeBex Revive", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// These stay null whenever Start returns early, so readers must null-check them as
        /// CoreApplied does.
        /// </summary>
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static SyncedConfig Synced;
        internal static PatchGroup Handshake;
        internal static PatchGroup Network;
        internal static PatchGroup Reviver;
        internal static PatchGroup Downed;

        private bool _active;
        private bool _headless;

        internal static bool CoreApplied
        {
            get
            {
                // In a headless run this is always false, because Network, Reviver and Downed are
                // never created.
                return Handshake != null && Handshake.Applied
                    && Network != null && Network.Applied
                    && Reviver != null && Reviver.Applied
                    && Downed != null && Downed.Applied;
            }
        }

        private void Awake()
        {
            Mod = new ModInfo("com.garletor.peldebex.revive", "PeldeBex Revive", "1.0.0");
            // Synced is built before Cfg because ModConfig takes it as an argument.
            Synced = new SyncedConfig(Mod, Config);
            Cfg = new ModConfig(Config, Synced);
            // The delegate reads DebugLogging each time, so changing it later takes effect without
            // calling Init again.
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            if (!Cfg.Enabled.Value)
            {
                Log.Info("Disabled in config. No patches, no RPCs.");
                return;
            }

            VersionHandshake.Init(Mod, Synced);
            Handshake = PatchGroup.Apply(Mod, "Handshake", VersionHandshake.PatchClasses);
            if (!Handshake.Applied)
            {
                Log.Error("The version handshake could not be patched. Revive stays off, because it is not safe without it.");
                return;
            }

            // Batch mode or a null graphics device means there is no rendered game, as on a
            // dedicated server.
            _headless = Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
            if (_headless)
            {
                // Still set, so that Update keeps ticking the synced config.
                _active = true;
                Log.Info(Mod.Name + " " + Mod.Version + " loaded (headless: handshake and config sync only).");
                return;
            }

            ReviveControl.Init(Cfg, Mod);
            Network = PatchGroup.Apply(Mod, "revive messages", new Type[] { typeof(NetworkPatches.RegisterRpcs) });
            Reviver = PatchGroup.Apply(Mod, "reviving", ReviverPatches.All);
            if (Network.Applied && Reviver.Applied)
            {
                Downed = PatchGroup.Apply(Mod, "going down", DownedPatches.All);
            }
            else
            {
                Log.Error("Reviving could not be patched, so nobody goes down. Players die the normal way.");
            }

            _active = true;
            Log.Info(Mod.Name + " " + Mod.Version + " loaded. Downed state " + (CoreApplied ? "on" : "off") + ".");
        }

        private void Update()
        {
            if (!_active)
            {
                return;
            }
            // Config sync uses unscaled time, so it keeps running when the time scale is zero,
            // while revive control follows scaled game time.
            Synced.Tick(Time.unscaledTime);
            if (!_headless)
            {
                ReviveControl.Tick(Time.time);
            }
        }

        private void OnEnable()
        {
            // Unity calls OnEnable before Start, so the first call finds _active false and skips
            // Resume.
            if (_active && !_headless)
            {
                ReviveControl.Resume();
            }
        }

        private void OnDisable()
        {
            if (_active && !_headless)
            {
                ReviveControl.Suspend();
            }
        }

        private void OnDestroy()
        {
            if (_active && !_headless)
            {
                ReviveControl.Suspend();
            }
        }
    }
}
