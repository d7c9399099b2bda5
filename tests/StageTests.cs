/*
 * Checks the moon fight's phase 2 and phase 3 adds and the mountain shrine stacks placed on the
 * teleporter. World supplies the arena and the teleporter. Spawned bodies are counted by their
 * clone names, and each phase's CombatDirectors are found under its BrotherEncounter child object.
 */
using System.Linq;
using EntityStates.Missions.BrotherEncounter;
using Game;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StageTests : GameTest
    {
        private const string Mod = "custom.MithrixRunTweaks";

        /// <summary>
        /// Counts masters whose body object carries Unity's (Clone) suffix after the given name.
        /// </summary>
        private static int Masters(string body) => Object.FindObjectsOfType<CharacterMaster>().Count(m => m.GetBody().name == body + "(Clone)");

        private static CombatDirector[] Spawners(EntityStateMachine fight, int phase)
        {
            // Passing true includes inactive children, so disabled directors are still found.
            return fight.transform.Find("BrotherEncounter, Phase " + phase).GetComponentsInChildren<CombatDirector>(true);
        }

        [Fact]
        public void Phase_2_spawns_exactly_the_configured_Perfected_adds_once()
        {
            EntityStateMachine fight = World.MoonArena();
            fight.SetNextState(new Phase2());
            Loop.Frame();
            CombatSquad squad = fight.transform.Find("BrotherEncounter, Phase 2").GetComponent<CombatSquad>();
            // Exact spawns place 16 Perfected adds, 4 wisps, 4 golems and 8 exploders, all holding
            // the lunar elite equipment. Four stand on the z = 50 line at x values that are
            // multiples of 10, and every add lies between x 0 and 65.
            Assert.Equal(16, squad.readOnlyMembersList.Count);
            Assert.Equal((4, 4, 8), (Masters("LunarWispBody"), Masters("LunarGolemBody"), Masters("LunarExploderBody")));
            Assert.All(squad.readOnlyMembersList, m => Assert.Equal(RoR2Content.Elites.Lunar.eliteEquipmentDef.equipmentIndex, m.inventory.currentEquipmentIndex));
            Vector3[] points = squad.readOnlyMembersList.Select(m => m.GetBody().transform.position).ToArray();
            Assert.Equal(4, points.Count(p => p.z == 50f && p.x % 10f == 0f));
            Assert.All(points, p => Assert.InRange(p.x, 0f, 65f));
            // The phase's directors are disabled, so after 12 seconds there are still only these
            // 16 masters.
            Assert.All(Spawners(fight, 2), d => Assert.False(d.enabled));
            Loop.Seconds(12f);
            Assert.Equal(16, Object.FindObjectsOfType<CharacterMaster>().Length);
        }

        [Fact]
        public void Phase_2_is_left_to_the_game_without_exact_spawns_and_phase_3_has_no_adds()
        {
            EntityStateMachine fight = World.MoonArena();
            using (Set(Mod, "Mithrix Phase 2", "ExactSpawns", false))
            {
                fight.SetNextState(new Phase2());
                Loop.Frame();
                // Without exact spawns the game spawns its own adds: 2 wisps and 2 golems at once,
                // with enabled directors, and exploders within 6 seconds.
                Assert.Equal((2, 2, 0), (Masters("LunarWispBody"), Masters("LunarGolemBody"), Masters("LunarExploderBody")));
                Assert.All(Spawners(fight, 2), d => Assert.True(d.enabled));
                Loop.Seconds(6f);
                Assert.True(Masters("LunarExploderBody") > 0);
            }
            fight.SetNextState(new Phase3());
            Loop.Frame();
            // Phase 3 directors are disabled, and no master appears within 6 seconds.
            Assert.All(Spawners(fight, 3), d => Assert.False(d.enabled));
            int masters = Object.FindObjectsOfType<CharacterMaster>().Length;
            Loop.Seconds(6f);
            Assert.Equal(masters, Object.FindObjectsOfType<CharacterMaster>().Length);
        }

        [Fact]
        public void The_teleporter_gets_shrine_stacks_without_their_rewards()
        {
            Player();
            TeleporterInteraction tp = World.Teleporter();
            Loop.Frame();
            // shrineStacks reads 0 after one frame. By the next frame the boss group holds two
            // bonus rewards, yet a drop still gives only one item.
            Assert.Equal(0, tp.shrineStacks);
            Loop.Frame();
            Assert.Equal(2, tp.bossGroup.bonusRewardCount);
            tp.bossGroup.DropRewards();
            Assert.Equal(1, tp.bossGroup.droppedRewards);
        }

        [Fact]
        public void Shrines_the_player_activates_keep_their_rewards_and_the_settings_apply()
        {
            Player();
            TeleporterInteraction tp = World.Teleporter();
            Loop.Frames(2);
            // A stack the player activates keeps its reward: one drop gives 2, and droppedRewards
            // totals 4 after a second drop.
            tp.AddShrineStack();
            tp.bossGroup.DropRewards();
            Assert.Equal(2, tp.bossGroup.droppedRewards);
            tp.bossGroup.DropRewards();
            Assert.Equal(4, tp.bossGroup.droppedRewards);
            // With ExtraRewards on, the placed stacks pay out, giving 3 drops. StacksPerStage 0
            // leaves shrineStacks at 0.
            using (Set(Mod, "Mountain Shrines", "ExtraRewards", true))
            {
                tp = World.Teleporter();
                Loop.Frames(2);
                tp.bossGroup.DropRewards();
                Assert.Equal(3, tp.bossGroup.droppedRewards);
            }
            using (Set(Mod, "Mountain Shrines", "StacksPerStage", 0))
            {
                tp = World.Teleporter();
                Loop.Frames(2);
                Assert.Equal(0, tp.shrineStacks);
            }
        }
    }
}
