using System;
using HarmonyLib;

namespace PeldeBex.Core;

/// <summary>
/// Patch classes that are applied together or not at all: a group that fails part way takes back
/// what it had patched, because a half-patched game could leave a player downed with no way back up.
/// </summary>
internal sealed class PatchGroup
{
    public bool Applied { get; private set; }

    /// <summary>Patches every class with the group's own Harmony instance.</summary>
    public static PatchGroup Apply(ModInfo mod, string name, Type[] patchClasses)
    {
        PatchGroup group = new PatchGroup();
        Harmony harmony = new Harmony(mod.Guid + "." + name);
        foreach (Type patchClass in patchClasses)
        {
            try
            {
                if (harmony.CreateClassProcessor(patchClass).Patch().Count == 0)
                {
                    throw new InvalidOperationException("nothing was patched");
                }
            }
            catch (Exception exception)
            {
                harmony.UnpatchAll(harmony.Id);
                Log.Error("The patch group " + name + " is off: " + patchClass.Name + " failed. " + exception.Message);
                return group;
            }
        }
        group.Applied = true;
        return group;
    }
}
