using BepInEx.Configuration;
using HarmonyLib;

namespace MithrixRunTweaks
{
    // The Seeker part. Nothing in this mod's code says what it changes, so it changes nothing in the
    // game; it only reports that it is installed.
    internal static class SeekerChanges
    {
        internal static void Init(ConfigFile cfg, Harmony h)
        {
            MithrixRunTweaksPlugin.Log.LogInfo("Seeker: installed, with no changes.");
        }
    }
}
