using HarmonyLib;

namespace PeldeBex.Revive.Patches;

/// <summary>The revive messages.</summary>
internal static class NetworkPatches
{
    /// <summary>A new session registers the routed calls and starts clean.</summary>
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class RegisterRpcs
    {
        private static void Postfix()
        {
            ReviveControl.RegisterRpcs();
        }
    }
}
