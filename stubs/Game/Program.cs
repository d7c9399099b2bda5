// The start: loads the plug-ins into the stand-in game and plays one short scene.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;

namespace Game
{
    public static class Program
    {
        /// <summary>The plug-ins come from BepInEx/plugins beside the program, or from the folder given.</summary>
        public static void Main(string[] args)
        {
            World.Boot(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins"));
            World.NewStage();
            CharacterBody player = World.SpawnPlayer("Player").GetBody();
            CharacterBody enemy = World.SpawnMonster("EnemyBody", new Vector3(0f, 0f, 10f)).GetBody();
            string shown = null;
            for (int frame = 0; frame < 450; frame++)
            {
                if (frame == 25) UnityInput.Current.SetKey(KeyCode.T, true);
                if (frame == 27) UnityInput.Current.SetKey(KeyCode.T, false);
                if (frame == 40) World.Hit(player, 20f, enemy.gameObject);
                Loop.Frame();
                string buffs = string.Join(", ", Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i))
                    .Where(player.HasBuff).Select(b => b.name + (player.GetBuffCount(b) > 1 ? " x" + player.GetBuffCount(b) : "")));
                if (buffs != shown) System.Console.WriteLine("t=" + Time.time.ToString("0.00") + "s  player health " + player.healthComponent.health.ToString("0") + ", buffs: " + (buffs.Length > 0 ? buffs : "none"));
                shown = buffs;
            }
        }
    }
}
