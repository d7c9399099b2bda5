/*
 * Sets up a BepInEx plugin that, when it loads, applies four independent game tweaks through one
 * shared Harmony instance. Three of the tweaks are skipped with a warning when a plugin that
 * already covers them is installed, and the Mithrix phase tweak always runs. Each tweak's Init
 * receives the plugin's config and the shared Harmony, and runs inside Safe so that an error is
 * only logged. A static helper finds the HealthComponent damage method under either of two names.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace System.Runtime.CompilerServices {
    /// <summary>
    /// AllowMultiple lets the assembly carry one of these attributes for each assembly it names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute {
        public string AssemblyName { get; }

        public IgnoresAccessChecksToAttribute(string assemblyName) => AssemblyName = assemblyName;
    }
}

namespace MithrixRunTweaks {

    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("custom.BossSuperArmor", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("custom.StageMountainShrines", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("custom.MiscellaneousBuffs", BepInDependency.DependencyFlags.SoftDependency)]
    public class MithrixRunTweaksPlugin : BaseUnityPlugin {
        public const string GUID = "custom.MithrixRunTweaks";
        public const string NAME = "MithrixRunTweaks";
        public const string VERSION = "1.5.1";

        /// <summary>
        /// Log and Instance stay null until Awake runs, so Safe and anything the Init calls reach
        /// must not log before then.
        /// </summary>
        internal static ManualLogSource Log;
        internal static MithrixRunTweaksPlugin Instance;

        private void Awake() {
            Log = Logger;
            Instance = this;

            // Every part patches through this single Harmony instance, identified by the plugin
            // GUID.
            Harmony harmony = new Harmony(GUID);
            // The soft dependencies above make these plugins load earlier when present, so
            // PluginInfos already lists them here.
            if (Chainloader.PluginInfos.ContainsKey("custom.BossSuperArmor")) {
                Log.LogWarning("BossSuperArmor is installed and already gives Mithrix these defenses; " +
                               "the Mithrix part of this mod is off.");
            }
            else {
                Safe("Mithrix defenses", () => MithrixDefenses.Init(Config, harmony));
            }
            if (Chainloader.PluginInfos.ContainsKey("custom.StageMountainShrines")) {
                Log.LogWarning("StageMountainShrines is installed; the Mountain Shrine part of this mod is off.");
            }
            else {
                Safe("Mountain Shrines", () => MountainShrines.Init(Config, harmony));
            }
            if (Chainloader.PluginInfos.ContainsKey("custom.MiscellaneousBuffs")) {
                Log.LogWarning("MiscellaneousBuffs is installed and already has the Seeker changes; " +
                               "the Seeker part of this mod is off.");
            }
            else {
                Safe("Seeker", () => SeekerChanges.Init(Config, harmony));
            }
            // No other plugin is checked for this part, so it is always initialized.
            Safe("Mithrix phases", () => MithrixPhases.Init(Config, harmony));
        }

        // The parts are independent; if one part breaks, the others should still work.
        private static void Safe(string what, Action a) {
            try {
                a();
            }
            catch (Exception e) {
                // The label prefixes the error, for example "Seeker: ..." followed by the
                // exception, and Awake carries on with the next part.
                Log.LogError(what + ": " + e);
            }
        }

        // The damage method is named "TakeDamageProcess" in some game versions and "TakeDamage" in others.
        // Same operation, so ask for either.
        internal static MethodInfo TakeDamageMethod() {
            // AccessTools.Method returns null when no match exists, so the second name is tried,
            // and the result is null if neither exists.
            return AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new[] { typeof(DamageInfo) })
                ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new[] { typeof(DamageInfo) });
        }
    }
}
