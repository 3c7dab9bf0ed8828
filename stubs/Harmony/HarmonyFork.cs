// Plain stand-in for the two members that only BepInEx's Harmony fork has, not the real thing:
// C# 14 extension members of Lib.Harmony's Harmony that hand on to Lib.Harmony itself.
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyForkExtensions
    {
        extension(Harmony)
        {
            public static Harmony CreateAndPatchAll(Assembly assembly, string harmonyInstanceId)
            {
                Harmony harmony = new Harmony(harmonyInstanceId);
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
