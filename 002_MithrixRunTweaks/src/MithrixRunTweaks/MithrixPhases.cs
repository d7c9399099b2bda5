/*
 * Reshapes the Lunar Chimera adds in the Mithrix fight through Harmony patches registered in Init.
 * When the phase-2 encounter begins, the prefix rewrites its spawn list to the configured counts
 * on the encounter's own wisp and golem points and queues any overflow in pendingExtras. The
 * postfix then spawns that overflow through the director and adds it to the encounter's squad.
 * Every member joining the phase-2 squad can be promoted to the lunar elite, using the rng seeded
 * in the prefix. Entering phase 2 or 3 can switch off the phase's CombatDirectors so no further
 * waves arrive.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using EntityStates.Missions.BrotherEncounter;
using HarmonyLib;
using RoR2;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace MithrixRunTweaks
{
    // Lunar Chimera adds at Mithrix's arena, all configurable:
    //  - Phase 2 (where vanilla spawns Wisps/Golems at fixed spawn points)
    //    spawns exactly what you configure - once - and nothing more.
    //  - Phase 3 can spawn none at all.
    internal static class MithrixPhases
    {
        /// <summary>
        /// Game object name compared against both the encounter and the CombatSquad to pick out
        /// phase 2; anything else passes through untouched.
        /// </summary>
        private const string Phase2Name = "BrotherEncounter, Phase 2";
        private static ConfigEntry<bool> p2Exact;
        private static ConfigEntry<int> p2Wisps, p2Golems, p2Exploders;
        private static ConfigEntry<bool> p2Perfected;
        private static ConfigEntry<bool> p3NoAdds;

        // Spawns beyond the encounter's own spawn points, made after the encounter starts,
        // and the rng used for placing and promoting them.
        private static List<KeyValuePair<SpawnCard, Transform>> pendingExtras;
        /// <summary>
        /// Seeded in BeginEncounterPrefix and shared by SpawnExtra placement, honor promotion and
        /// AddMemberPostfix; it is null until a phase-2 encounter has begun on the server.
        /// </summary>
        private static Xoroshiro128Plus rng;

        internal static void Init(ConfigFile cfg, Harmony h)
        {
            p2Exact = cfg.Bind("Mithrix Phase 2", "ExactSpawns", true,
                "Phase 2 spawns exactly the Lunar Chimera below, once, and nothing else (no extra waves). Off = vanilla.");
            p2Wisps = cfg.Bind("Mithrix Phase 2", "Wisps", 4, "Lunar Chimera wisps in phase 2.");
            p2Golems = cfg.Bind("Mithrix Phase 2", "Golems", 4, "Lunar Chimera golems in phase 2.");
            p2Exploders = cfg.Bind("Mithrix Phase 2", "Exploders", 8, "Lunar Chimera exploders (the little ball guys) in phase 2.");
            p2Perfected = cfg.Bind("Mithrix Phase 2", "Perfected", true,
                "Every phase 2 Lunar Chimera is Perfected (the lunar elite).");
            p3NoAdds = cfg.Bind("Mithrix Phase 3", "NoAdds", true,
                "No Lunar Chimera spawn during phase 3: just Mithrix. Off = vanilla.");

            // The prefix rewrites spawns before vanilla BeginEncounter reads them, and the postfix
            // adds extras after the vanilla spawns exist; the two pass data only through
            // pendingExtras.
            h.Patch(AccessTools.Method(typeof(ScriptedCombatEncounter), "BeginEncounter"),
                prefix: new HarmonyMethod(typeof(MithrixPhases), nameof(BeginEncounterPrefix)),
                postfix: new HarmonyMethod(typeof(MithrixPhases), nameof(BeginEncounterPostfix)));
            // The overload taking a CharacterMaster is named explicitly so the postfix sees every
            // member, including extras that SpawnExtra adds itself.
            h.Patch(AccessTools.Method(typeof(CombatSquad), nameof(CombatSquad.AddMember), new[] { typeof(CharacterMaster) }),
                postfix: new HarmonyMethod(typeof(MithrixPhases), nameof(AddMemberPostfix)));
            h.Patch(AccessTools.Method(typeof(Phase2), "OnEnter"),
                postfix: new HarmonyMethod(typeof(MithrixPhases), nameof(Phase2EnterPostfix)));
            h.Patch(AccessTools.Method(typeof(Phase3), "OnEnter"),
                postfix: new HarmonyMethod(typeof(MithrixPhases), nameof(Phase3EnterPostfix)));

            MithrixRunTweaksPlugin.Log.LogInfo("Mithrix phases: " +
                (p2Exact.Value
                    ? "phase 2 = " + p2Wisps.Value + " wisps, " + p2Golems.Value + " golems, " + p2Exploders.Value + " exploders"
                      + (p2Perfected.Value ? " (Perfected)" : "")
                    : "phase 2 vanilla")
                + "; " + (p3NoAdds.Value ? "no adds in phase 3." : "phase 3 vanilla."));
        }

        /// <summary>
        /// Tries the Addressables key first, swallowing any load exception, then falls back to
        /// scanning already loaded CharacterSpawnCards by exact name; a null result makes Plan skip
        /// that card entirely.
        /// </summary>
        private static SpawnCard LoadCard(string key, string name)
        {
            try
            {
                SpawnCard card = Addressables.LoadAssetAsync<SpawnCard>(key).WaitForCompletion();
                if (card) return card;
            }
            catch { }
            foreach (CharacterSpawnCard csc in Resources.FindObjectsOfTypeAll<CharacterSpawnCard>())
                if (csc && csc.name == name) return csc;
            MithrixRunTweaksPlugin.Log.LogWarning("Mithrix phase 2: couldn't find " + name + ".");
            return null;
        }

        // Plans spawns for a card: enough of them on the existing spawn points, the rest
        // appended as extras to spawn after the encounter starts.
        private static void Plan(SpawnCard card, int count, List<Transform> points, List<Transform> fallbackPoints,
            List<ScriptedCombatEncounter.SpawnInfo> direct, List<KeyValuePair<SpawnCard, Transform>> extras)
        {
            if (!card) return;
            // Example: 4 wisps with 2 wisp points gives 2 direct spawns on points 0 and 1, then
            // extras for i=2 and i=3 placed near points[0] and points[1] via i % Count.
            for (int i = 0; i < count; i++)
            {
                if (i < points.Count)
                {
                    direct.Add(new ScriptedCombatEncounter.SpawnInfo
                    {
                        spawnCard = card,
                        explicitSpawnPosition = points[i],
                        cullChance = 0f
                    });
                }
                else
                {
                    // Exploders pass an empty points list, so they spread over all wisp and golem
                    // points; with 4 such points, exploder i=5 goes near allPoints[1]. With no
                    // points at all the transform is null and SpawnExtra places it near the
                    // encounter instead.
                    List<Transform> pts = points.Count > 0 ? points : fallbackPoints;
                    extras.Add(new KeyValuePair<SpawnCard, Transform>(card, pts.Count > 0 ? pts[i % pts.Count] : null));
                }
            }
        }

        private static void BeginEncounterPrefix(ScriptedCombatEncounter __instance)
        {
            // Cleared on every BeginEncounter, so the postfix of a non-phase-2 or client-side
            // encounter finds nothing left from an earlier one.
            pendingExtras = null;
            try
            {
                if (!NetworkServer.active) return;
                // Once the encounter has spawned on the server its spawn list is left alone, so
                // the rewrite happens at most once per encounter.
                if (!p2Exact.Value || !__instance || __instance.hasSpawnedServer) return;
                if (__instance.gameObject.name != Phase2Name || __instance.spawns == null) return;

                SpawnCard wisp = null, golem = null;
                List<Transform> wispPoints = new List<Transform>(), golemPoints = new List<Transform>();
                foreach (ScriptedCombatEncounter.SpawnInfo s in __instance.spawns)
                {
                    if (!s.spawnCard) continue;
                    string n = s.spawnCard.name.ToLowerInvariant();
                    if (n.Contains("lunarwisp"))
                    {
                        // Only the first matching card is kept, but every explicit position is
                        // collected so each original spawn point can be reused.
                        if (wisp == null) wisp = s.spawnCard;
                        if (s.explicitSpawnPosition) wispPoints.Add(s.explicitSpawnPosition);
                    }
                    else if (n.Contains("lunargolem"))
                    {
                        if (golem == null) golem = s.spawnCard;
                        if (s.explicitSpawnPosition) golemPoints.Add(s.explicitSpawnPosition);
                    }
                }
                if (wisp == null) wisp = LoadCard("RoR2/Base/LunarWisp/cscLunarWisp.asset", "cscLunarWisp");
                if (golem == null) golem = LoadCard("RoR2/Base/LunarGolem/cscLunarGolem.asset", "cscLunarGolem");
                // Exploder (the little ball guy) has no spawn point of its own in the encounter.
                SpawnCard exploder = LoadCard("RoR2/Base/LunarExploder/cscLunarExploder.asset", "cscLunarExploder");

                List<Transform> allPoints = new List<Transform>(wispPoints);
                allPoints.AddRange(golemPoints);
                var direct = new List<ScriptedCombatEncounter.SpawnInfo>();
                var extras = new List<KeyValuePair<SpawnCard, Transform>>();

                // Negative config values are clamped to zero, which makes Plan add nothing for
                // that type.
                Plan(wisp, Mathf.Max(0, p2Wisps.Value), wispPoints, allPoints, direct, extras);
                Plan(golem, Mathf.Max(0, p2Golems.Value), golemPoints, allPoints, direct, extras);
                Plan(exploder, Mathf.Max(0, p2Exploders.Value), new List<Transform>(), allPoints, direct, extras);

                // Vanilla BeginEncounter now spawns only these entries, one per available point;
                // all other units come from the extras.
                __instance.spawns = direct.ToArray();
                pendingExtras = extras;
                // Draws one value from the stage rng, so placement and promotion follow the run's
                // seed.
                rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);

                MithrixRunTweaksPlugin.Log.LogInfo("Mithrix phase 2: " + p2Wisps.Value + " wisps, " + p2Golems.Value
                    + " golems, " + p2Exploders.Value + " exploders.");
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogWarning("Mithrix phase 2 spawns: " + e.Message);
            }
        }

        // Spawn the extras once the encounter has started, near their assigned spawn point.
        private static void BeginEncounterPostfix(ScriptedCombatEncounter __instance)
        {
            // Taken and cleared before spawning, so the extras are spawned only by this call.
            List<KeyValuePair<SpawnCard, Transform>> extras = pendingExtras;
            pendingExtras = null;
            if (extras == null || !__instance) return;
            foreach (KeyValuePair<SpawnCard, Transform> e in extras)
            {
                // Each extra is guarded separately, so one failed spawn does not stop the rest.
                try { SpawnExtra(__instance, e.Key, e.Value); }
                catch (Exception ex) { MithrixRunTweaksPlugin.Log.LogWarning("Mithrix phase 2 spawn: " + ex.Message); }
            }
        }

        private static void SpawnExtra(ScriptedCombatEncounter enc, SpawnCard card, Transform near)
        {
            // Default placement puts the unit 5 to 35 units from its assigned spawn point.
            var placement = new DirectorPlacementRule
            {
                placementMode = DirectorPlacementRule.PlacementMode.Approximate,
                spawnOnTarget = near,
                minDistance = 5f,
                maxDistance = 35f
            };
            // Without a point, the unit goes on the node nearest the encounter's position, within
            // the encounter's own maximumDistance.
            if (!near)
            {
                placement.placementMode = DirectorPlacementRule.PlacementMode.NearestNode;
                placement.spawnOnTarget = null;
                placement.position = enc.transform.position;
                placement.minDistance = 0f;
                placement.maxDistance = enc.maximumDistance;
            }
            // Ignoring the team limit keeps the configured count from being capped, and the
            // override puts extras on the encounter's team.
            var request = new DirectorSpawnRequest(card, placement, rng)
            {
                ignoreTeamMemberLimit = true,
                teamIndexOverride = enc.teamIndex
            };
            request.onSpawnedServer += (SpawnCard.SpawnResult result) =>
            {
                CharacterMaster m = result.spawnedInstance ? result.spawnedInstance.GetComponent<CharacterMaster>() : null;
                if (m)
                {
                    // Mirrors the boss-style scaling only when the encounter grants unique bonus
                    // scaling.
                    if (enc.grantUniqueBonusScaling) m.ScaleDifficultyAsBoss(2.5f, 30f, true);
                    // When Perfected is on, promotion is left to AddMemberPostfix, which the
                    // AddMember call below triggers.
                    if (!p2Perfected.Value) EliteOnlyArtifactManager.PromoteIfHonor(m, rng, null);
                    enc.combatSquad.AddMember(m);
                }
            };
            // A failed spawn near a point retries once with no point; that retry has a null
            // target, so it cannot recurse again.
            if (!DirectorCore.instance.TrySpawnObject(request) && near)
                SpawnExtra(enc, card, null); // retry anywhere nearby
        }

        // Everything the phase-2 encounter spawns is Perfected.
        private static void AddMemberPostfix(CombatSquad __instance, CharacterMaster memberMaster)
        {
            try
            {
                // Acts only on the server and only while both exact spawns and Perfected are on.
                if (!NetworkServer.active || !p2Exact.Value || !p2Perfected.Value) return;
                if (!__instance || !memberMaster || !memberMaster.inventory) return;
                if (__instance.gameObject.name != Phase2Name) return;
                EliteDef lunar = RoR2Content.Elites.Lunar;
                // Members already holding the lunar elite equipment are skipped, so units promoted
                // once are not promoted again; a zero-seeded rng covers the case where no phase-2
                // prefix has run.
                if (lunar && lunar.eliteEquipmentDef && memberMaster.inventory.currentEquipmentIndex != lunar.eliteEquipmentDef.equipmentIndex)
                    EliteOnlyArtifactManager.PromoteAndApplyStats(memberMaster, rng ?? new Xoroshiro128Plus(0ul), new EliteDef[] { lunar });
            }
            catch (Exception e)
            {
                MithrixRunTweaksPlugin.Log.LogWarning("Mithrix phase 2 Perfected: " + e.Message);
            }
        }

        // Turns off the phase's Lunar Chimera spawners under the phase controller's sub-objects.
        private static void DisableDirectors(BrotherEncounterPhaseBaseState state, string label)
        {
            // Clients and phases without a sub-object container are left unchanged.
            if (!NetworkServer.active || state == null || !state.phaseControllerSubObjectContainer) return;
            int count = 0;
            // Passing true includes inactive children, so directors that would be activated later
            // are switched off as well.
            foreach (CombatDirector d in state.phaseControllerSubObjectContainer.GetComponentsInChildren<CombatDirector>(true))
            {
                // Only directors still enabled are counted, so the logged number reflects what
                // this call changed.
                if (d && d.enabled)
                {
                    d.enabled = false;
                    count++;
                }
            }
            MithrixRunTweaksPlugin.Log.LogInfo("Mithrix " + label + ": turned off " + count + " Lunar Chimera spawner(s).");
        }

        private static void Phase2EnterPostfix(Phase2 __instance)
        {
            // Gated on ExactSpawns because the phase-2 spawn count is only exact once the waves
            // stop.
            try { if (p2Exact.Value) DisableDirectors(__instance, "phase 2"); }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogWarning("Mithrix phase 2: " + e.Message); }
        }

        private static void Phase3EnterPostfix(Phase3 __instance)
        {
            try { if (p3NoAdds.Value) DisableDirectors(__instance, "phase 3"); }
            catch (Exception e) { MithrixRunTweaksPlugin.Log.LogWarning("Mithrix phase 3: " + e.Message); }
        }
    }
}
