/*
 * Exercises the Mithrix defenses of MithrixRunTweaks on spawned bodies. It covers the super armor
 * buff with its health thresholds, cooldown, phase and Karma conditions, and also the soft damage
 * cap, adaptive armor, the health multiplier, the barrier block, periodic health logging and the
 * instakill from rotating ult lines. Settings change only inside using blocks, so the shared
 * config entries return to their old values after each test.
 */
using System;
using System.Linq;
using EntityStates.Missions.BrotherEncounter;
using Game;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MithrixDefenseTests : GameTest
    {
        private const string Mod = "custom.MithrixRunTweaks";
        private static BuffDef Armor => DLC4Content.Buffs.DamageReduction;

        /// <summary>Only the super armor: no soft cap, no adaptive armor.</summary>
        private static IDisposable ArmorOnly()
        {
            IDisposable cap = Set(Mod, "Mithrix Soft Damage Cap", "Enabled", false);
            IDisposable adaptive = Set(Mod, "Mithrix Adaptive Armor", "Enabled", false);
            // With these two off, the damage numbers in a test come down to the super armor alone.
            return new Both(cap, adaptive);
        }

        private sealed class Both : IDisposable
        {
            private readonly IDisposable a, b;
            public Both(IDisposable a, IDisposable b) { this.a = a; this.b = b; }
            public void Dispose() { a.Dispose(); b.Dispose(); }
        }

        [Fact]
        public void Super_armor_starts_once_the_threshold_is_lost_and_then_cools_down()
        {
            using (ArmorOnly())
            {
                GameObject player = Player().gameObject;
                CharacterBody mithrix = Monster("BrotherBody");
                HealthComponent hc = mithrix.healthComponent;
                // From 2000, a 300 hit lands in full and leaves 1700 without the armor; the 5000
                // hit then takes only 100, stopping at 1600 and switching the armor on.
                World.Hit(mithrix, 300f, player);
                Assert.Equal(1700f, hc.health);
                Assert.False(mithrix.HasBuff(Armor));
                World.Hit(mithrix, 5000f, player);
                Assert.Equal(1600f, hc.health);
                Assert.True(mithrix.HasBuff(Armor));
                // 1.1 seconds is 55 frames; by then the armor has worn off, but a 500 hit still
                // lands in full while it cools down.
                Loop.Seconds(1.1f);
                Assert.False(mithrix.HasBuff(Armor));
                World.Hit(mithrix, 500f, player);
                Assert.Equal(1100f, hc.health);
                Assert.False(mithrix.HasBuff(Armor));
                // After the cooldown, a 450 hit from 1100 takes only 400, stopping at 700 with the
                // armor back on.
                Loop.Seconds(5f);
                World.Hit(mithrix, 450f, player);
                Assert.Equal(700f, hc.health);
                Assert.True(mithrix.HasBuff(Armor));
            }
        }

        [Fact]
        public void The_phase_decides_between_this_armor_and_the_vanilla_one()
        {
            using (ArmorOnly())
            {
                EntityStateMachine fight = World.MoonArena();
                GameObject player = Player().gameObject;
                CharacterBody mithrix = Monster("BrotherBody");
                Karma(1);
                // In Phase2 a 200 hit switches the armor on, and it wears off during the 1.1
                // seconds before the fight returns to Phase1.
                fight.SetNextState(new Phase2());
                Loop.Frame();
                World.Hit(mithrix, 200f, player);
                Assert.True(mithrix.HasBuff(Armor));
                Loop.Seconds(1.1f);
                fight.SetNextState(new Phase1());
                Loop.Frame();
                // In Phase1, with the phase 1 setting on, the same hit gives no armor; with that
                // setting off, the buff does appear, which the test name ties to the vanilla
                // armor.
                World.Hit(mithrix, 200f, player);
                Assert.False(mithrix.HasBuff(Armor));
                using (Set(Mod, "Mithrix Super Armor - Phase 1", "Enabled", false))
                {
                    World.Hit(mithrix, 200f, player);
                    Assert.True(mithrix.HasBuff(Armor));
                }
            }
        }

        [Fact]
        public void The_phase_comes_from_the_body_without_an_encounter()
        {
            using (ArmorOnly())
            {
                GameObject player = Player().gameObject;
                // No arena is set up here, so the phase comes from the body alone: the phase 3
                // body gets the armor from a 150 hit and BrotherBody does not.
                CharacterBody p3 = Monster("BrotherHurtBodyP3");
                World.Hit(p3, 150f, player);
                Assert.True(p3.HasBuff(Armor));
                CharacterBody p1 = Monster("BrotherBody");
                World.Hit(p1, 150f, player);
                Assert.False(p1.HasBuff(Armor));
            }
        }

        [Fact]
        public void With_RequireKarma_the_armor_needs_the_runs_Karma()
        {
            using (ArmorOnly())
            using (Set(Mod, "Mithrix Super Armor", "RequireKarma", true))
            {
                GameObject player = Player().gameObject;
                CharacterBody mithrix = Monster("BrotherBody");
                // Without Karma the 500 hit lands in full, from 2000 to 1500, with no armor; after
                // Karma(1) the next hit gives it.
                World.Hit(mithrix, 500f, player);
                Assert.False(mithrix.HasBuff(Armor));
                Assert.Equal(1500f, mithrix.healthComponent.health);
                Karma(1);
                World.Hit(mithrix, 500f, player);
                Assert.True(mithrix.HasBuff(Armor));
            }
        }

        [Fact]
        public void Big_hits_are_softly_capped_and_every_hit_raises_uncapped_adaptive_armor()
        {
            GameObject player = Player().gameObject;
            // The phase 1 super armor is off for both bodies, so only the cap or the adaptive
            // armor acts on their hits.
            using (Set(Mod, "Mithrix Super Armor - Phase 1", "Enabled", false))
            {
                using (Set(Mod, "Mithrix Adaptive Armor", "Enabled", false))
                {
                    CharacterBody capped = Monster("BrotherBody");
                    // With only the soft cap on, a 1000 hit takes 550, leaving 1450 of 2000.
                    World.Hit(capped, 1000f, player);
                    Assert.Equal(1450f, capped.healthComponent.health);
                }
                using (Set(Mod, "Mithrix Soft Damage Cap", "Enabled", false))
                {
                    CharacterBody mithrix = Monster("BrotherBody");
                    Assert.Equal(2, mithrix.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor));
                    World.Hit(mithrix, 200f, player);
                    // A single 200 hit already raises adaptive armor to 600, and the 700 hit
                    // brings it to 900 while health stands 300 below the start.
                    Assert.Equal(600f, mithrix.healthComponent.adaptiveArmorValue, 2);
                    World.Hit(mithrix, 700f, player);
                    Assert.Equal(1700f, mithrix.healthComponent.health, 2);
                    Assert.Equal(900f, mithrix.healthComponent.adaptiveArmorValue, 2);
                }
            }
        }

        [Fact]
        public void Mithrix_health_is_multiplied_once_at_load()
        {
            CharacterBody p1 = BodyCatalog.FindBodyPrefab("BrotherBody").GetComponent<CharacterBody>();
            CharacterBody p4 = BodyCatalog.FindBodyPrefab("BrotherHurtBody").GetComponent<CharacterBody>();
            // Running the load hook a second time leaves the multiplied values as they are.
            RoR2Application.onLoad();
            Assert.Equal((2000f, 600f), (p1.baseMaxHealth, p1.levelMaxHealth));
            Assert.Equal((2800f, 840f), (p4.baseMaxHealth, p4.levelMaxHealth));
            EntityStateMachine fight = World.MoonArena();
            // Each phase spawns its Mithrix through a CombatSquad under the fight: phase 3 expects
            // the same 2000 as phase 1, and phase 4 the 2800 of BrotherHurtBody.
            foreach ((int phase, EntityStates.EntityState state, float health) in new (int, EntityStates.EntityState, float)[] { (1, new Phase1(), 2000f), (3, new Phase3(), 2000f), (4, new Phase4(), 2800f) })
            {
                fight.SetNextState(state);
                Loop.Frame();
                CharacterMaster mithrix = fight.transform.Find("BrotherEncounter, Phase " + phase).GetComponent<CombatSquad>().readOnlyMembersList.Single();
                Assert.Equal(health, mithrix.GetBody().healthComponent.health);
            }
        }

        [Fact]
        public void Mithrix_gets_no_barrier_and_no_health_over_max()
        {
            CharacterBody player = Player();
            HealthComponent mithrix = Monster("BrotherBody").healthComponent;
            // Mithrix's barrier is refused, while the player keeps its 50.
            mithrix.AddBarrier(100f);
            Assert.Equal(0f, mithrix.barrier);
            player.healthComponent.AddBarrier(50f);
            Assert.Equal(50f, player.healthComponent.barrier);
            // Values written straight to the network fields are put back after one frame: the
            // barrier to 0 and health down to the 2000 maximum.
            mithrix.Networkbarrier = 80f;
            mithrix.Networkhealth = 2500f;
            Loop.Frame();
            Assert.Equal((0f, 2000f), (mithrix.barrier, mithrix.health));
            using (Set(Mod, "Mithrix Health", "BlockBarrier", false))
            {
                mithrix.AddBarrier(100f);
                Assert.Equal(100f, mithrix.barrier);
            }
        }

        [Fact]
        public void Mithrix_health_is_logged_when_he_spawns_and_every_ten_seconds()
        {
            using (Set(Mod, "Debug", "LogMithrixHealth", true))
            {
                // Seconds rounds up to 0.02-second frames: 1.1 s is 55 frames, 9.5 s is 475 and
                // 0.6 s is 30, so the second line is expected between 10.6 and 11.2 seconds after
                // the spawn frame.
                Assert.Contains("Mithrix health: BrotherBody (phase 0, level 1): health 2000/2000", LogOf(() => { Monster("BrotherBody"); Loop.Seconds(1.1f); }));
                Assert.DoesNotContain("Mithrix health:", LogOf(() => Loop.Seconds(9.5f)));
                Assert.Contains("items: AdaptiveArmor x2", LogOf(() => Loop.Seconds(0.6f)));
            }
        }

        [Fact]
        public void Pizza_lines_kill_a_player_outright()
        {
            CharacterBody player = Player();
            player.healthComponent.AddBarrier(50f);
            player.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 10f);
            // Neither the 50 barrier nor HiddenInvincibility stops a 1 damage hit whose attacker
            // is BrotherHurtBody and whose inflictor is named like a rotating ult line clone.
            World.Hit(player, 1f, Monster("BrotherHurtBody").gameObject, new GameObject("BrotherUltLineProjectileRotateLeft(Clone)"));
            Assert.False(player.healthComponent.alive);
        }

        [Fact]
        public void Pizza_spares_static_lines_the_haunt_Mithrix_his_allies_and_is_off_when_turned_off()
        {
            CharacterBody player = Player();
            CharacterBody mithrix = Monster("BrotherHurtBody");
            CharacterBody ally = Monster();
            GameObject Line(string name) => new GameObject(name + "(Clone)");
            // None of the five hits kills: the player ends at 80 after three of them, Mithrix
            // stays alive, and the ally loses only the 10 of its one hit.
            World.Hit(player, 10f, mithrix.gameObject, Line("BrotherUltLineProjectileStatic"));
            World.Hit(player, 10f, new GameObject("BrotherHauntBody"), Line("BrotherUltLineProjectileRotateLeft"));
            World.Hit(mithrix, 10f, player.gameObject, Line("BrotherUltLineProjectileRotateLeft"));
            World.Hit(ally, 10f, mithrix.gameObject, Line("BrotherUltLineProjectileRotateLeft"));
            using (Set(Mod, "Mithrix Pizza", "AlwaysInstakill", false))
            {
                World.Hit(player, 10f, mithrix.gameObject, Line("BrotherUltLineProjectileRotateLeft"));
            }
            Assert.Equal(80f, player.healthComponent.health);
            Assert.True(mithrix.healthComponent.alive);
            Assert.Equal(70f, ally.healthComponent.health);
        }
    }
}
