using HarmonyLib;

namespace VoidGuns.Content;

// Gives each pinned map the seed the match chose for it before its structure loads, so every
// client builds the same layout.
[HarmonyPatch(typeof(CompositeSpacePlatform), "LoadStructure")]
internal static class CompositeSpacePlatformSeedPatch
{
    private static void Prefix(CompositeSpacePlatform __instance)
    {
        // The first pin whose key matches this platform's container GUID sets the seed. Platforms
        // that match no pin keep their own seed.
        foreach ((string key, int seed) in PvpMaps.PinEntries())
        {
            if (__instance.ContainerGuid == new GUIDUnion(key))
            {
                __instance.Seed = seed;
                Plugin.Log.LogInfo($"PvP: {__instance.name} built with the map seed {seed}");
                return;
            }
        }
    }
}
