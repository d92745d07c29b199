/*
 * Adds two postfixes to Player. After each player's Update, ReviveControl.UpdatePlayer runs for
 * that same player. The hover text is replaced whenever ReviveControl.HoverText returns a text,
 * and a null return keeps the game's own text.
 */
using System;
using HarmonyLib;

namespace PeldeBex.Revive.Patches;

/// <summary>Reviving: the per-player update and the hover text on a downed body.</summary>
internal static class ReviverPatches
{
    internal static readonly Type[] All = { typeof(UpdatePlayer), typeof(HoverText) };

    [HarmonyPatch(typeof(Player), "Update")]
    private static class UpdatePlayer
    {
        private static void Postfix(Player __instance)
        {
            ReviveControl.UpdatePlayer(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
    private static class HoverText
    {
        private static void Postfix(Player __instance, ref string __result)
        {
            string text = ReviveControl.HoverText(__instance);
            if (text != null)
            {
                __result = text;
            }
        }
    }
}
