// Stand-in for HarmonyX (BepInEx's Harmony): its two calls that Lib.Harmony lacks, as C# 14 extension members over Lib.Harmony.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXCalls
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                var harmony = new Harmony(harmonyInstanceId);
                harmony.PatchAll(assembly);
                return harmony;
            }
        }

        extension(Harmony harmony)
        {
            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}
