// Stand-in for the mod loader's own Harmony build, which adds UnpatchSelf to Harmony; the served
// Lib.Harmony package does the patching, and this hands the call on to it.
namespace HarmonyLib;

public static class HarmonyExtensions {
    /// <summary>Removes every patch that this Harmony instance applied.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
