/*
 * Checks what the plug-ins leave after the shared boot: written config files, registered buffs, a
 * console command and log lines. In a process of its own, it also checks that parts step aside
 * when Suppliers.dll loads alongside them.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests : GameTest
    {
        /// <summary>
        /// The config folder sits beside plugins, in BepInEx/config, with one file per plug-in
        /// GUID.
        /// </summary>
        private static string Config(string guid) => File.ReadAllText(Path.Combine(Path.GetDirectoryName(GameFixture.Plugins), "config", guid + ".cfg"));

        [Fact]
        public void Parry_writes_its_config_registers_its_buffs_and_its_command()
        {
            string cfg = Config("custom.Parry");
            Assert.Contains("[Controls]", cfg);
            Assert.Contains("ParryKey = T\n", cfg);
            Assert.Contains("[Timing]", cfg);
            // The whole entry is matched, so its description, type line, default and value must
            // appear in this order, with newline endings.
            Assert.Contains("## Seconds the parry window stays open after pressing the key.\n# Setting type: Single\n# Default value: 1\nParryWindow = 1\n", cfg);
            Assert.Contains("ActivateSoundV7 = @halcyonite_laser\n", cfg);
            foreach (string b in new[] { "bdParryReady", "bdParryWindow", "bdParryInvincible", "bdParryBoost", "bdParryCooldown" })
            {
                Assert.NotEqual(BuffIndex.None, Buff(b).buffIndex);
            }
            Loop.Frame();
            Assert.True(RoR2.Console.instance.concommandCatalog.ContainsKey("parry_activate"));
        }

        [Fact]
        public void MithrixRunTweaks_writes_its_config_and_installs_every_part()
        {
            string cfg = Config("custom.MithrixRunTweaks");
            foreach (string section in new[] { "[Mithrix Super Armor - Phase 4]", "[Mithrix Health]", "[Mountain Shrines]", "[Mithrix Phase 2]", "[Mithrix Phase 3]" })
            {
                Assert.Contains(section, cfg);
            }
            string log = GameFixture.Log.ToString();
            Assert.Contains("Mithrix defenses on", log);
            Assert.Contains("Mountain Shrines: 2 on every stage's teleporter.", log);
            Assert.Contains("Seeker: installed", log);
            Assert.Contains("Mithrix phases: phase 2 = 4 wisps, 4 golems, 8 exploders (Perfected); no adds in phase 3.", log);
            // No part is skipped in the shared boot, so no supplier message may appear there.
            Assert.DoesNotContain("is installed", log);
        }

        [Fact]
        public void Parts_are_skipped_when_their_suppliers_load_and_Parry_works_without_the_options_mod()
        {
            // A separate process is needed because the plug-ins load only once per test process;
            // the given assemblies are copied into a new plugins folder.
            string output = RunStart(new[] { Plugin("Parry"), Plugin("MithrixRunTweaks"), Path.Combine(AppContext.BaseDirectory, "Suppliers.dll") });
            Assert.Contains("BossSuperArmor is installed and already gives Mithrix these defenses; the Mithrix part of this mod is off.", output);
            Assert.Contains("StageMountainShrines is installed; the Mountain Shrine part of this mod is off.", output);
            Assert.Contains("MiscellaneousBuffs is installed and already has the Seeker changes; the Seeker part of this mod is off.", output);
            Assert.DoesNotContain("Mithrix defenses on", output);
            Assert.DoesNotContain("Mountain Shrines: 2", output);
            Assert.DoesNotContain("Seeker: installed", output);
            Assert.Contains("Mithrix phases:", output);
            Assert.Contains("buffs: bdParryWindow", output);
            Assert.Contains("bdParryInvincible", output);
            // Exceptions inside engine messages are printed with an Error prefix, so this also
            // fails on any such exception.
            Assert.DoesNotContain("Error", output);
        }
    }
}
