// Stand-in for the options mod (RiskOfOptions): a plug-in that keeps each mod's options page.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin { }

    /// <summary>A mod's page: its description and its options.</summary>
    public class ModPage
    {
        public string description;
        public readonly List<Options.BaseOption> options = new List<Options.BaseOption>();
    }

    public static class ModSettingsManager
    {
        /// <summary>The pages by the name of the assembly that made them.</summary>
        public static readonly Dictionary<string, ModPage> pages = new Dictionary<string, ModPage>();

        public static void SetModDescription(string description) => Page(Assembly.GetCallingAssembly()).description = description;
        public static void AddOption(Options.BaseOption option) => Page(Assembly.GetCallingAssembly()).options.Add(option);

        private static ModPage Page(Assembly mod)
        {
            string name = mod.GetName().Name;
            if (!pages.TryGetValue(name, out ModPage page)) pages[name] = page = new ModPage();
            return page;
        }
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption { }

    /// <summary>A key picked on the page becomes the setting's value.</summary>
    public class KeyBindOption : BaseOption
    {
        public readonly ConfigEntry<KeyboardShortcut> entry;
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) { entry = configEntry; }
        public void Pick(KeyCode key, params KeyCode[] modifiers) => entry.Value = new KeyboardShortcut(key, modifiers);
    }

    public class CheckBoxOption : BaseOption
    {
        public readonly ConfigEntry<bool> entry;
        public CheckBoxOption(ConfigEntry<bool> configEntry) { entry = configEntry; }
        public void Toggle() => entry.Value = !entry.Value;
    }
}
