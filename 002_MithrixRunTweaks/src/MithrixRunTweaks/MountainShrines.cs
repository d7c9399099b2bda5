using System;
using System.Collections;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace MithrixRunTweaks
{
    // Mountain Shrine on every stage's teleporter: N activations' worth (configurable), and by
    // default no extra boss item rewards for them - unless you activate more shrines
    // yourself, which gives their rewards as usual.
    internal static class MountainShrines
    {
        internal class AddedStacks : MonoBehaviour
        {
            public int count;        // how many stacks the mod added
            public bool consumed;    // the extra rewards were already suppressed once this stage
        }

        private static ConfigEntry<int> stacks;
        private static ConfigEntry<bool> extraRewards;
        private static MethodInfo addShrineStack;

        internal static void Init(ConfigFile cfg, Harmony h)
        {
            stacks = cfg.Bind("Mountain Shrines", "StacksPerStage", 2,
                "Number of Mountain Shrine effects applied to every stage's teleporter (every loop too). 0 = off.");
            extraRewards = cfg.Bind("Mountain Shrines", "ExtraRewards", false,
                "If true, the added Mountain Shrine effects also grant their extra boss item drops. " +
                "Shrines you activate yourself always give rewards.");
            // If this lookup returns null, ApplyStacks adds nothing.
            addShrineStack = AccessTools.Method(typeof(TeleporterInteraction), "AddShrineStack");
            h.Patch(AccessTools.Method(typeof(TeleporterInteraction), "Start"),
                postfix: new HarmonyMethod(typeof(MountainShrines), nameof(TeleporterStartPostfix)));
            h.Patch(AccessTools.Method(typeof(BossGroup), "DropRewards"),
                // Ahead of other prefixes on the same method.
                prefix: new HarmonyMethod(typeof(MountainShrines), nameof(DropRewardsPrefix)) { priority = Priority.High });
            MithrixRunTweaksPlugin.Log.LogInfo("Mountain Shrines: " + stacks.Value + " on every stage's teleporter.");
        }

        private static void TeleporterStartPostfix(TeleporterInteraction __instance)
        {
            if (!NetworkServer.active || !__instance || !Run.instance) return;
            // 0 or any negative value turns the feature off.
            if (stacks.Value <= 0) return;
            // Runs on the plugin's object rather than the teleporter's.
            MithrixRunTweaksPlugin.Instance.StartCoroutine(ApplyStacks(__instance, stacks.Value));
        }

        // The stacks are added one frame after Start.
        private static IEnumerator ApplyStacks(TeleporterInteraction tp, int n)
        {
            yield return null;
            // The teleporter may be gone after the frame wait.
            if (!tp || addShrineStack == null) yield break;
            int added = 0;
            for (int i = 0; i < n; i++)
            {
                // Stops at the first failure. Only successful calls are counted, so the later
                // reward reduction matches what was actually applied.
                try { addShrineStack.Invoke(tp, null); added++; }
                catch (Exception e) { MithrixRunTweaksPlugin.Log.LogError(e); break; }
            }
            AddedStacks a = tp.GetComponent<AddedStacks>() ?? tp.gameObject.AddComponent<AddedStacks>();
            // Adds to any count already stored on this teleporter.
            a.count += added;
            MithrixRunTweaksPlugin.Log.LogInfo("Applied " + added + " Mountain Shrine stack(s) to the teleporter.");
        }

        // The added stacks' reward count is removed right before DropRewards runs,
        // so shrines you activate yourself keep their rewards.
        private static void DropRewardsPrefix(BossGroup __instance)
        {
            try
            {
                if (extraRewards.Value || !NetworkServer.active || !__instance) return;
                TeleporterInteraction tp = TeleporterInteraction.instance;
                // Only the current teleporter's boss group is reduced; other boss groups keep
                // their rewards.
                if (!tp || tp.bossGroup != __instance) return;
                AddedStacks a = tp.GetComponent<AddedStacks>();
                if (!a || a.count <= 0 || a.consumed) return;
                // Example: 5 bonus rewards with 2 added stacks leaves 3. The result never goes
                // below 0.
                __instance.bonusRewardCount = Mathf.Max(0, __instance.bonusRewardCount - a.count);
                // Makes the reduction happen once per teleporter, even if DropRewards runs again.
                a.consumed = true;
            }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogError(e); }
        }
    }
}
