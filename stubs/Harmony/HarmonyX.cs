// Stand-in for the one HarmonyX call the plugin makes that Lib.Harmony (the real package) lacks:
// harmony.PatchAll(typeof(X)) applies class X's [HarmonyPatch] methods.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
