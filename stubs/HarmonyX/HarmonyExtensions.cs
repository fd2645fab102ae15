// Stand-in for the two HarmonyX additions that BepInEx ships and Lib.Harmony lacks:
// PatchAll(Type) and UnpatchSelf(). Both hand on to the real Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        /// <summary>Applies the patches declared by one class.</summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
