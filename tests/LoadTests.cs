using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class LoadTests : GameTest
    {
        [Fact]
        public void Parry_writes_its_config_registers_its_buffs_and_its_command()
        {
            string cfg = File.ReadAllText(Path.Combine(Path.GetDirectoryName(GameFixture.Plugins), "config", "custom.Parry.cfg"));
            Assert.Contains("[Controls]", cfg);
            Assert.Contains("ParryKey = T\n", cfg);
            Assert.Contains("[Timing]", cfg);
            Assert.Contains("ParryWindow = 1\n", cfg);
            Assert.Contains("ActivateSoundV7 = @halcyonite_laser\n", cfg);
            foreach (string b in new[] { "bdParryReady", "bdParryWindow", "bdParryInvincible", "bdParryBoost", "bdParryCooldown" })
            {
                Assert.NotEqual(BuffIndex.None, Buff(b).buffIndex);
            }
            Loop.Frame();
            Assert.True(RoR2.Console.instance.concommandCatalog.ContainsKey("parry_activate"));
        }
    }
}
