/*
 * Checks what a parry looks and sounds like: the events posted for the window and the parry, alias
 * sound settings, sound banks, the screen tint in each phase, the buff texts and the options page.
 * Most tests press T to open the window, land a 30-damage monster hit to parry, then step time
 * through the invincible, boost and cooldown phases. Sound checks read AkSoundEngine's posted and
 * playing records, and tint checks read GUI.drawn. Config changes made through Set hold only
 * inside their using blocks.
 */
using System.Linq;
using BepInEx.Configuration;
using EntityStates.Halcyonite;
using Game;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ParryFeedbackTests : GameTest
    {
        private const string Parry = "custom.Parry";

        /// <summary>
        /// Returns only what action posts: the shared posted list is cleared first, so events from
        /// earlier steps of a test never leak into the result.
        /// </summary>
        private static string[] Posted(System.Action action)
        {
            AkSoundEngine.posted.Clear();
            action();
            return AkSoundEngine.posted.ToArray();
        }

        private static string Text(string token) => Language.currentLanguage.GetLocalizedStringByToken(token);

        [Fact]
        public void The_window_and_the_parry_play_their_sounds()
        {
            CharacterBody player = Player();
            Assert.Equal(new[] { "Play_halcyonite_trilaser" }, Posted(() => Press(KeyCode.T)));
            string[] parry = Posted(() =>
            {
                World.Hit(player, 30f, Monster().gameObject);
                Loop.Frame();
            });
            // The parry posts three slam impacts, then the laser attack and its loop, in that
            // order.
            Assert.Equal(new[] { "Play_brother_slam_impact", "Play_brother_slam_impact", "Play_brother_slam_impact", "Play_falseson_laser_attack", "Play_falseson_laser_loop" }, parry);
            Assert.Contains("Play_falseson_laser_loop", AkSoundEngine.playing.Values);
            // The loop is stopped by 5.1 seconds after the parry, and the stop is the only event
            // posted in that time.
            Assert.Equal(new[] { "Stop_falseson_laser_loop" }, Posted(() => Loop.Seconds(5.1f)));
            Assert.DoesNotContain("Play_falseson_laser_loop", AkSoundEngine.playing.Values);

            // A second parry within the laser's time plays its own full laser.
            using (Set(Parry, "Timing", "DamageBoostTime", 1f))
            using (Set(Parry, "Timing", "Cooldown", 1f))
            {
                // With boost and cooldown set to one second, a second parry lands 2.1 seconds
                // after the first. Four seconds later its loop still plays, so the first laser's
                // stop did not cut it.
                World.NewStage();
                player = Player();
                Press(KeyCode.T);
                World.Hit(player, 30f, Monster().gameObject);
                Loop.Seconds(2.1f);
                Press(KeyCode.T);
                World.Hit(player, 30f, Monster().gameObject);
                Loop.Seconds(4f);
                Assert.Contains("Play_falseson_laser_loop", AkSoundEngine.playing.Values);
                Assert.Equal(new[] { "Stop_falseson_laser_loop" }, Posted(() => Loop.Seconds(1.2f)));
            }
        }

        [Fact]
        public void Special_sound_values_resolve_to_the_games_events()
        {
            Player();
            // Entries starting with @ are aliases that may expand to several events. Spaces are
            // trimmed, the empty entry is skipped and a plain name passes through unchanged,
            // giving these eight events in order.
            using (Set(Parry, "Visuals", "ActivateSoundV7", "@mithrix_swing,@mithrix_slam, @mithrix_pizza,,@deus_parry,@gilded_gong,Play_custom"))
            {
                Assert.Equal(new[] { "Play_brother_hammer_swing", "Play_brother_hammer_swing", "Play_brother_slam_impact", "Play_brother_ult_enter", "Play_brother_ult_channel", "Play_deus_parry_orb", "Play_aurelionite_gong", "Play_custom" },
                    Posted(() => Press(KeyCode.T)));
            }
            World.NewStage();
            Player();
            // With TriLaser's sound field null, the window falls back to the laser beam event. The
            // field is static and shared by every test, so finally restores it even if the
            // assertion fails.
            string state = TriLaser.attackSoundString;
            TriLaser.attackSoundString = null;
            try
            {
                Assert.Equal(new[] { "Play_halcyonite_laser_beam" }, Posted(() => Press(KeyCode.T)));
            }
            finally
            {
                TriLaser.attackSoundString = state;
            }
        }

        [Fact]
        public void Cutting_the_window_sound_stops_it_when_the_window_ends_or_the_parry_lands()
        {
            using (Set(Parry, "Visuals", "CutActivateSoundOnWindowEnd", true))
            {
                CharacterBody player = Player();
                AkSoundEngine.playing.Clear();
                Press(KeyCode.T);
                Assert.Contains("Play_halcyonite_trilaser", AkSoundEngine.playing.Values);
                // The window ends about a second in, which cuts its sound. On a fresh stage a
                // landed parry cuts it too, while the slam impact keeps playing.
                Loop.Seconds(1.1f);
                Assert.DoesNotContain("Play_halcyonite_trilaser", AkSoundEngine.playing.Values);
                World.NewStage();
                player = Player();
                Press(KeyCode.T);
                World.Hit(player, 30f, Monster().gameObject);
                Loop.Frame();
                Assert.DoesNotContain("Play_halcyonite_trilaser", AkSoundEngine.playing.Values);
                Assert.Contains("Play_brother_slam_impact", AkSoundEngine.playing.Values);
            }
        }

        [Fact]
        public void The_banks_of_the_configured_sounds_load_at_start_up()
        {
            // Sorted, so load order does not affect the comparison.
            Assert.Equal(new[] { "char_brother", "char_falseson", "char_falseson_boss", "char_halcyonite" }, AkBankManager.loadedBanks.OrderBy(b => b));
        }

        [Fact]
        public void The_local_players_screen_is_tinted_by_phase()
        {
            CharacterBody player = Player();
            CharacterBody other = Player("Other");
            Assert.Empty(GUI.drawn);
            Press(KeyCode.T);
            var (rect, color) = Assert.Single(GUI.drawn);
            Assert.Equal((0f, 0f, 1920f, 1080f), (rect.x, rect.y, rect.width, rect.height));
            // The window draws one full-screen 1920 by 1080 green rectangle at alpha 0.08.
            // Invincibility raises alpha to 0.38, boost lowers it to 0.16, and cooldown draws
            // nothing.
            Assert.Equal((0.25f, 1f, 0.3f, 0.08f), (color.r, color.g, color.b, color.a));
            World.Hit(player, 30f, Monster().gameObject);
            Loop.Frame();
            Assert.Equal(0.38f, Assert.Single(GUI.drawn).color.a);
            Loop.Seconds(1.1f);
            Assert.Equal(0.16f, Assert.Single(GUI.drawn).color.a);
            // Turning ScreenTint off removes the tint on the next frame.
            using (Set(Parry, "Visuals", "ScreenTint", false))
            {
                Loop.Frame();
                Assert.Empty(GUI.drawn);
            }
            Loop.Seconds(4f);
            Assert.Empty(GUI.drawn);
            // Another player who opens a window through the console command gets the buff but no
            // tint, because only the local player's phases are drawn.
            RoR2.Console.instance.SubmitCmd(other.master.playerCharacterMasterController.networkUser, "parry_activate");
            Loop.Frame();
            Assert.True(other.HasBuff(Buff("bdParryWindow")));
            Assert.Empty(GUI.drawn);
        }

        [Fact]
        public void Buff_texts_and_the_ready_icon_follow_the_key_the_multiplier_and_the_language()
        {
            Player();
            // The texts are built from the bound key and the multiplier: T shows as [T] and 2.5 as
            // 2.5x.
            Assert.Equal("Parry Ready", Text("LG_TOKEN_NAME_bdParryReady"));
            Assert.Contains("Press <style=cIsDamage>[T]</style> to parry.", Text("LG_TOKEN_DESCRIPTION_bdParryReady"));
            Assert.Contains("<style=cIsDamage>2.5x</style>", Language.currentLanguage.stringsByToken["LG_TOKEN_DESCRIPTION_bdParryBoost"]);
            // The ready buff's icon shows the key name in its stack-count label. The label is
            // refreshed on a frame, not at the moment the setting changes.
            BuffIcon icon = Object.FindObjectsOfType<BuffIcon>().Single(i => i.buffDef == Buff("bdParryReady"));
            Assert.True(icon.stackCount.gameObject.activeSelf);
            Assert.Equal("T", icon.stackCount.text);
            using (Set(Parry, "Controls", "ParryKey", new KeyboardShortcut(KeyCode.T, KeyCode.LeftShift)))
            using (Set(Parry, "Timing", "DamageMultiplier", 3f))
            {
                // LeftShift+T shows as LShift+T, and 3 is written without decimals. The German
                // strings carry the same key text, and English is set back afterwards for later
                // tests.
                Assert.Contains("[LShift+T]", Text("LG_TOKEN_DESCRIPTION_bdParryReady"));
                Assert.Contains("<style=cIsDamage>3x</style>", Language.currentLanguage.stringsByToken["LG_TOKEN_DESCRIPTION_bdParryInvincible"]);
                Loop.Frame();
                Assert.Equal("LShift+T", icon.stackCount.text);
                Language.SetCurrentLanguage("de");
                Assert.Contains("[LShift+T]", Language.currentLanguage.stringsByToken["LG_TOKEN_DESCRIPTION_bdParryReady"]);
                Language.SetCurrentLanguage("en");
            }
        }

        [Fact]
        public void The_options_page_offers_the_key_and_the_tint_and_a_picked_key_takes_over()
        {
            ModPage page = ModSettingsManager.pages["Parry"];
            Assert.StartsWith("Press a key to open a short parry window", page.description);
            // Only the key binding and the ScreenTint checkbox are offered.
            Assert.Equal(2, page.options.Count);
            KeyBindOption key = page.options.OfType<KeyBindOption>().Single();
            Assert.Equal("ParryKey", key.entry.Key);
            Assert.Equal("ScreenTint", page.options.OfType<CheckBoxOption>().Single().entry.Key);
            CharacterBody player = Player();
            try
            {
                // Picking Y rebinds the key at once: the text shows [Y], T no longer opens a
                // window and Y does. The finally block puts T back for later tests.
                key.Pick(KeyCode.Y);
                Assert.Contains("[Y]", Text("LG_TOKEN_DESCRIPTION_bdParryReady"));
                Press(KeyCode.T);
                Assert.False(player.HasBuff(Buff("bdParryWindow")));
                Press(KeyCode.Y);
                Assert.True(player.HasBuff(Buff("bdParryWindow")));
            }
            finally
            {
                key.Pick(KeyCode.T);
            }
        }
    }
}
