/*
 * Hooks five game methods and hands each one to ReviveControl. A death check or a hit is skipped
 * when ReviveControl asks for it, the local downed player's input is turned off, and after every
 * HUD update ReviveControl's text is shown in the centre. All gathers the five patch classes into
 * one list.
 */
using System;
using HarmonyLib;

namespace PeldeBex.Revive.Patches;

/// <summary>Going down: the death, the hits, the input and the HUD of the downed player.</summary>
internal static class DownedPatches
{
    internal static readonly Type[] All = { typeof(CheckDeath), typeof(OnDeath), typeof(Damage), typeof(TakeInput), typeof(HudUpdate) };

    [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
    private static class CheckDeath
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original, so while BlockDeath holds, a
        /// health at or below zero never reaches the death handling.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return !ReviveControl.BlockDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    private static class OnDeath
    {
        private static void Postfix(Player __instance)
        {
            ReviveControl.OnVanillaDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class Damage
    {
        /// <summary>
        /// Returning false drops the whole Damage call, so neither the hit nor the health loss
        /// takes effect.
        /// </summary>
        private static bool Prefix(Character __instance)
        {
            return !ReviveControl.IgnoreDamage(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    private static class TakeInput
    {
        /// <summary>
        /// The result is only ever forced to false, never to true, so the game's own reasons to
        /// refuse input still apply.
        /// </summary>
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (ReviveControl.IsLocalDowned(__instance))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    private static class HudUpdate
    {
        private static void Postfix()
        {
            string text = ReviveControl.DownedHudText();
            // A null text means nothing to show. Otherwise the message is shown again after every
            // HUD update for as long as the text is not null.
            if (text != null && MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
            }
        }
    }
}
