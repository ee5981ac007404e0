// Stand-in for Harmony.UnpatchSelf(), which the mod loader's own Harmony build has and Lib.Harmony
// lacks: it hands on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        // Removes every patch made under this Harmony instance's id, and no other.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
