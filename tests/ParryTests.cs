/*
 * Checks the parry cycle itself: the ready buff, the key that opens the window, what a hit inside
 * the window does, and the invincible, boost and cooldown phases that follow. The five buffs are
 * looked up by name through shorthand properties, and Loop advances time across the phase
 * boundaries.
 */
using BepInEx.Configuration;
using Game;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ParryTests : GameTest
    {
        private const string Parry = "custom.Parry";
        private static BuffDef Ready => Buff("bdParryReady");
        private static BuffDef Window => Buff("bdParryWindow");
        private static BuffDef Parried => Buff("bdParryInvincible");
        private static BuffDef Boost => Buff("bdParryBoost");
        private static BuffDef Cooldown => Buff("bdParryCooldown");

        [Fact]
        public void Parry_key_opens_the_window()
        {
            CharacterBody player = Player();
            Assert.True(player.HasBuff(Ready));
            Press(KeyCode.T);
            Assert.True(player.HasBuff(Window));
            Assert.False(player.HasBuff(Ready));
        }

        [Fact]
        public void Parry_key_needs_its_modifiers_the_local_body_and_closed_chat()
        {
            CharacterBody player = Player();
            CharacterBody other = Player("Other");
            // With LeftShift+T bound, pressing T alone or pressing the full combination while chat
            // input is open leaves the player ready. Only the full combination with chat closed
            // opens the window, and only for the local body.
            using (Set(Parry, "Controls", "ParryKey", new KeyboardShortcut(KeyCode.T, KeyCode.LeftShift)))
            {
                Press(KeyCode.T);
                Assert.True(player.HasBuff(Ready));
                Object.FindObjectsOfType<ChatBox>()[0].showInput = true;
                Press(KeyCode.T, KeyCode.LeftShift);
                Assert.True(player.HasBuff(Ready));
                Object.FindObjectsOfType<ChatBox>()[0].showInput = false;
                Press(KeyCode.T, KeyCode.LeftShift);
                Assert.True(player.HasBuff(Window));
                Assert.True(other.HasBuff(Ready));
            }
        }

        [Fact]
        public void Only_players_can_parry_unless_PlayersOnly_is_off()
        {
            // By default monsters get no ready buff. With PlayersOnly off, a newly spawned monster
            // does.
            Assert.False(Monster().HasBuff(Ready));
            using (Set(Parry, "General", "PlayersOnly", false))
            {
                Assert.True(Monster().HasBuff(Ready));
            }
        }

        [Fact]
        public void A_hit_in_the_window_is_parried()
        {
            CharacterBody player = Player();
            CharacterBody enemy = Monster();
            Press(KeyCode.T);
            // The 30-damage hit is absorbed and health stays at 110, while an unparried hit leaves
            // 80. The window then gives way to invincibility.
            World.Hit(player, 30f, enemy.gameObject);
            Assert.Equal(110f, player.healthComponent.health);
            Assert.True(player.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.True(player.HasBuff(Parried));
            Assert.False(player.HasBuff(Window));
        }

        [Fact]
        public void Hits_outside_the_window_and_harmless_hits_are_not_parried()
        {
            CharacterBody player = Player();
            CharacterBody enemy = Monster();
            World.Hit(player, 30f, enemy.gameObject);
            Assert.Equal(80f, player.healthComponent.health);
            Press(KeyCode.T);
            // A zero-damage hit does not use up the window, but a zero-damage hit that carries the
            // 1 << 16 damage-type flag is parried.
            World.Hit(player, 0f, enemy.gameObject);
            Assert.True(player.HasBuff(Window));
            World.Hit(player, 0f, enemy.gameObject, null, (DamageType)(1u << 16));
            Assert.True(player.HasBuff(Parried));
        }

        [Fact]
        public void A_window_without_a_hit_closes_into_a_cooldown_that_counts_down()
        {
            CharacterBody player = Player();
            Press(KeyCode.T);
            // A window lasts about a second and then becomes 15 cooldown stacks that drop by one
            // each second. A press during cooldown does nothing, and Ready returns once the stacks
            // reach zero.
            Loop.Seconds(1.05f);
            Assert.False(player.HasBuff(Window));
            Assert.Equal(15, player.GetBuffCount(Cooldown));
            Loop.Seconds(1f);
            Assert.Equal(14, player.GetBuffCount(Cooldown));
            Press(KeyCode.T);
            Assert.False(player.HasBuff(Window));
            Loop.Seconds(14.1f);
            Assert.Equal(0, player.GetBuffCount(Cooldown));
            Assert.True(player.HasBuff(Ready));
        }

        [Fact]
        public void A_parry_runs_through_invincibility_and_boost_into_the_cooldown()
        {
            CharacterBody player = Player();
            Press(KeyCode.T);
            World.Hit(player, 30f, Monster().gameObject);
            // Invincibility ends between 0.9 and 1.1 seconds after the hit. Boost then lasts until
            // between 4.9 and 5.1 seconds, followed by the full 15-stack cooldown.
            Loop.Seconds(0.9f);
            Assert.True(player.HasBuff(Parried));
            Loop.Seconds(0.2f);
            Assert.False(player.HasBuff(Parried));
            Assert.False(player.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            Assert.True(player.HasBuff(Boost));
            Loop.Seconds(3.8f);
            Assert.True(player.HasBuff(Boost));
            Loop.Seconds(0.2f);
            Assert.False(player.HasBuff(Boost));
            Assert.Equal(15, player.GetBuffCount(Cooldown));
        }

        [Fact]
        public void Damage_is_multiplied_once_while_parried_or_boosted()
        {
            CharacterBody player = Player();
            // Base damage 12 becomes 30 while parried, so the 2.5 multiplier is applied once.
            // Adding DamageReduction and moving into boost both leave it at 30, and it returns to
            // 12 when the boost ends.
            Assert.Equal(12f, player.damage);
            Press(KeyCode.T);
            World.Hit(player, 30f, Monster().gameObject);
            Assert.Equal(30f, player.damage);
            player.AddBuff(DLC4Content.Buffs.DamageReduction);
            Assert.Equal(30f, player.damage);
            Loop.Seconds(1.1f);
            Assert.True(player.HasBuff(Boost));
            Assert.Equal(30f, player.damage);
            Loop.Seconds(4f);
            Assert.Equal(12f, player.damage);
        }
    }
}
