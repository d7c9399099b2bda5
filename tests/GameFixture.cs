/*
 * Sets up the tests. One fixture per test process sends console output into an in-memory log and
 * boots the world from the plugins folder, and every GameTest starts on a new stage. The helpers
 * change a plug-in's config entry for a scope, spawn a body and run one frame, press keys for one
 * frame, set Karma, find buffs by name and read what the log gained. RunStart launches the game in
 * a separate dotnet process for checks that need another set of plug-ins.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Game;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The plug-ins load once per test process, as the game loads them; every test then plays on a new stage.</summary>
    public class GameFixture
    {
        /// <summary>
        /// Everything written to the console during the whole process collects here and is never
        /// cleared, so LogOf can take the part after a recorded length.
        /// </summary>
        public static readonly StringWriter Log = new StringWriter();
        public static readonly string Plugins = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");

        public GameFixture()
        {
            // The output is redirected before booting, so the plug-ins' load messages land in Log,
            // which LoadTests reads.
            System.Console.SetOut(Log);
            World.Boot(Plugins);
        }
    }

    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    [Collection("Game")]
    public abstract class GameTest
    {
        protected GameTest() => World.NewStage();

        protected static ConfigEntry<T> Setting<T>(string guid, string section, string key)
        {
            // Binding again with the plug-in's section and key returns the entry the plug-in
            // already bound, so default(T) only matters if it never bound one; T must match that
            // entry's type.
            return Chainloader.PluginInfos[guid].Instance.Config.Bind(section, key, default(T));
        }

        /// <summary>Changes a setting as a user would, until the returned object is disposed.</summary>
        protected static IDisposable Set<T>(string guid, string section, string key, T value)
        {
            ConfigEntry<T> entry = Setting<T>(guid, section, key);
            T old = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = old);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }

        protected static string Plugin(string name) => Path.Combine(GameFixture.Plugins, name + ".dll");

        protected static CharacterBody Player(string name = "Player")
        {
            CharacterBody body = World.SpawnPlayer(name).GetBody();
            // One frame lets the new body's behaviours get Start and their first updates before
            // the test uses the body.
            Loop.Frame();
            return body;
        }

        protected static CharacterBody Monster(string bodyName = "EnemyBody")
        {
            CharacterBody body = World.SpawnMonster(bodyName).GetBody();
            Loop.Frame();
            return body;
        }

        /// <summary>Holds the modifiers and the key for one frame, then lets go.</summary>
        protected static void Press(KeyCode key, params KeyCode[] modifiers)
        {
            foreach (KeyCode k in modifiers.Append(key)) BepInEx.UnityInput.Current.SetKey(k, true);
            Loop.Frame();
            foreach (KeyCode k in modifiers.Append(key)) BepInEx.UnityInput.Current.SetKey(k, false);
        }

        protected static void Karma(int karma)
        {
            // A value of zero or less turns Karma off.
            KarmaManager.instance.karmaEnabled = karma > 0;
            KarmaManager.instance.karma = karma;
        }

        protected static BuffDef Buff(string name)
        {
            // Single throws unless exactly one buff has the name.
            return Enumerable.Range(0, BuffCatalog.buffCount).Select(i => BuffCatalog.GetBuffDef((BuffIndex)i)).Single(b => b.name == name);
        }

        /// <summary>What the log gained while the action ran.</summary>
        protected static string LogOf(Action action)
        {
            int from = GameFixture.Log.ToString().Length;
            action();
            return GameFixture.Log.ToString().Substring(from);
        }

        /// <summary>Runs the start in a process of its own, with a plugins folder holding the given assemblies and config files.</summary>
        protected static string RunStart(string[] assemblies, params (string file, string text)[] configs)
        {
            string root = Path.Combine(Path.GetTempPath(), "start-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            foreach (string a in assemblies) File.Copy(a, Path.Combine(plugins, Path.GetFileName(a)));
            foreach (var c in configs) File.WriteAllText(Path.Combine(root, "BepInEx", "config", c.file), c.text);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
            start.ArgumentList.Add(plugins);
            using Process p = Process.Start(start);
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // The folder is deleted before the exit code is asserted, so a failing start still
            // leaves no folder behind.
            Directory.Delete(root, true);
            Assert.True(p.ExitCode == 0, output);
            return output;
        }
    }
}
