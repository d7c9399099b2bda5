/*
 * Checks the phase 4 Mithrix tweaks: how stolen items are handed back, the order and spacing of
 * his attacks, how the attack pattern setting is parsed, and the health cost of his orb slam.
 * Mithrix is spawned as BrotherHurtBody and watched through his Body and Weapon state machines
 * while time advances frame by frame.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class Phase4Tests : GameTest
    {
        private const string Mod = "custom.MithrixRunTweaks";

        [Fact]
        public void Stolen_items_come_back_one_at_a_time_on_the_timer()
        {
            using (Set(Mod, "Mithrix Phase 4", "ItemReturnInterval", 2f))
            {
                CharacterBody first = Player();
                Player("Second");
                // Spawning Mithrix takes all three items at once. With a 2-second interval one
                // comes back at each tick, so the count is 0 at 1.9 s, 1 at 2.1 s and 2 at 4.1 s.
                first.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, 3);
                Monster("BrotherHurtBody");
                int Items() => first.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor);
                Assert.Equal(0, Items());
                Loop.Seconds(1.9f);
                Assert.Equal(0, Items());
                Loop.Seconds(0.2f);
                Assert.Equal(1, Items());
                Loop.Seconds(2f);
                Assert.Equal(2, Items());
                // An interval of 0 stops the returns, and four more seconds bring back nothing.
                using (Set(Mod, "Mithrix Phase 4", "ItemReturnInterval", 0f))
                {
                    Loop.Seconds(4f);
                    Assert.Equal(2, Items());
                }
            }
        }

        [Fact]
        public void Phase_4_Mithrix_attacks_in_the_pattern_with_the_cooldown_between_attacks()
        {
            Player();
            CharacterBody mithrix = Monster("BrotherHurtBody");
            EntityStateMachine body = EntityStateMachine.FindByCustomName(mithrix.gameObject, "Body");
            EntityStateMachine weapon = EntityStateMachine.FindByCustomName(mithrix.gameObject, "Weapon");
            var attacks = new List<(string kind, float start, float end)>();
            // Each of 3000 frames is classed by the two state machines. Unknown combinations are
            // recorded by their type names so they appear in a failing assertion.
            for (int frame = 0; frame < 3000; frame++)
            {
                EntityState b = body.state, w = weapon.state;
                string kind = w is FireLunarShards ? "shards" : b is FistSlam ? "slam" : b is UltEnterState || b is UltChannelState || b is UltExitState ? "pizza"
                    : b is Idle && w is Idle ? null : b.GetType().Name + "/" + w.GetType().Name;
                var last = attacks.LastOrDefault();
                // A frame of the same kind extends the last attack if it comes soon enough: within
                // a second for shards, whose volleys leave gaps, and within 0.05 seconds for the
                // others. Otherwise it starts a new attack.
                if (kind == null) { }
                else if (last.kind == kind && Time.time - last.end < (kind == "shards" ? 1f : 0.05f)) attacks[attacks.Count - 1] = (kind, last.start, Time.time);
                else attacks.Add((kind, Time.time, Time.time));
                Loop.Frame();
            }
            // The pattern repeats shards, shards, slam, shards, shards, pizza, and every gap
            // between attacks must be at least 2.95 seconds.
            Assert.Equal(new[] { "shards", "shards", "slam", "shards", "shards", "pizza", "shards", "shards", "slam" }, attacks.Select(a => a.kind).Take(9));
            for (int i = 1; i < attacks.Count; i++)
            {
                Assert.True(attacks[i].start - attacks[i - 1].end >= 2.95f, attacks[i - 1] + " then " + attacks[i]);
            }
        }

        [Fact]
        public void The_attack_pattern_takes_commas_and_spaces_and_skips_unknown_words()
        {
            // Spaces and commas both separate words and empty entries are skipped. The unknown
            // word is reported and dropped, which leaves slam and pizza.
            string output = RunStart(new[] { Plugin("MithrixRunTweaks") }, ("custom.MithrixRunTweaks.cfg", "[Mithrix Phase 4]\nAttackPattern = slam  pizza,,bogus\n"));
            Assert.Contains("Phase 4 pattern: unknown attack 'bogus' (use shards, slam or pizza).", output);
            Assert.Contains("Mithrix phase 4 pattern: slam, pizza (repeating).", output);
        }

        [Fact]
        public void The_orb_slam_costs_him_health_only_when_turned_on_and_Karma_is_short()
        {
            CharacterBody mithrix = Monster("BrotherHurtBody");
            EntityStateMachine body = EntityStateMachine.FindByCustomName(mithrix.gameObject, "Body");
            // Forces a FistSlam, gives it one frame to start and 1.6 seconds to play, and returns
            // the health Mithrix lost.
            float Slam()
            {
                float before = mithrix.healthComponent.health;
                body.SetNextState(new FistSlam());
                Loop.Frame();
                Loop.Seconds(1.6f);
                return before - mithrix.healthComponent.health;
            }
            Assert.Equal(0f, Slam());
            using (Set(Mod, "Mithrix Phase 4", "OrbSlamSelfDamage", true))
            {
                // With the setting on, the slam costs 8 percent of 2800, which is 224, compared to
                // one decimal. After Karma(1) it costs nothing.
                Assert.Equal(2800f * 0.08f, Slam(), 1);
                Karma(1);
                Assert.Equal(0f, Slam());
            }
        }
    }
}
