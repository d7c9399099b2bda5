// Stand-in for the game (RoR2, RoR2.ContentManagement): content definitions, content packs, catalogs, start-up, language and console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public enum BuffIndex { None = -1 }
    public enum BodyIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor;
        public bool canStack, isDebuff, isHidden, isCooldown;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
    }

    public class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;
    }

    /// <summary>The base game's content that the plug-ins name; the game fills it when it starts.</summary>
    public static class RoR2Content
    {
        public static class Buffs { public static BuffDef HiddenInvincibility; }
        public static class Items { public static ItemDef AdaptiveArmor; }
        public static class Elites { public static EliteDef Lunar; }
    }

    public static class DLC4Content
    {
        public static class Buffs { public static BuffDef DamageReduction; }
    }

    public static class BuffCatalog
    {
        private static BuffDef[] defs = new BuffDef[0];
        public static int buffCount => defs.Length;
        public static BuffDef GetBuffDef(BuffIndex i) => i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;

        internal static void SetBuffDefs(BuffDef[] all)
        {
            defs = all;
            for (int i = 0; i < all.Length; i++) all[i].buffIndex = (BuffIndex)i;
        }
    }

    public static class ItemCatalog
    {
        private static ItemDef[] defs = new ItemDef[0];
        public static ItemDef GetItemDef(ItemIndex i) => i >= 0 && (int)i < defs.Length ? defs[(int)i] : null;

        internal static void SetItemDefs(ItemDef[] all)
        {
            defs = all;
            for (int i = 0; i < all.Length; i++) all[i].itemIndex = (ItemIndex)i;
        }
    }

    public static class BodyCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];

        public static GameObject GetBodyPrefab(BodyIndex i) => i >= 0 && (int)i < prefabs.Length ? prefabs[(int)i] : null;
        public static string GetBodyName(BodyIndex i) => GetBodyPrefab(i)?.name;
        public static BodyIndex FindBodyIndex(string name) => (BodyIndex)Array.FindIndex(prefabs, p => p.name == name);
        public static GameObject FindBodyPrefab(string name) => GetBodyPrefab(FindBodyIndex(name));

        internal static void SetBodyPrefabs(GameObject[] all)
        {
            prefabs = all;
            for (int i = 0; i < all.Length; i++) all[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
        }
    }

    public static class RoR2Application
    {
        public static Action onLoad;
        public static Action onFixedUpdate;
    }

    /// <summary>Raises RoR2Application.onFixedUpdate on every tick.</summary>
    public class RoR2ApplicationTicker : MonoBehaviour
    {
        private void FixedUpdate() => RoR2Application.onFixedUpdate?.Invoke();
    }

    public class Language
    {
        private static readonly Dictionary<string, Language> languages = new Dictionary<string, Language>();
        public static Language currentLanguage { get; private set; }
        public static event Action onCurrentLanguageChanged;

        public readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>();

        public static void SetCurrentLanguage(string name)
        {
            if (!languages.TryGetValue(name, out Language l)) languages[name] = l = new Language();
            currentLanguage = l;
            onCurrentLanguageChanged?.Invoke();
        }

        /// <summary>The game's text lookup: the token's string in this language, else the token itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token)
        {
            // A token missing from this language comes straight back as the token here, while the
            // game first asks its fallback language, usually English, before giving back the
            // token.
            return token != null && stringsByToken.TryGetValue(token, out string s) ? s : token;
        }
    }

    public enum ConVarFlags { None = 0, ExecuteOnServer = 1 }

    public struct ConCommandArgs
    {
        public NetworkUser sender;
    }

    public class Console : MonoBehaviour
    {
        public delegate void ConCommandDelegate(ConCommandArgs args);

        public class ConCommand
        {
            public ConVarFlags flags;
            public string helpText;
            public ConCommandDelegate action;
        }

        public static Console instance;
        public readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>();

        private void Awake() => instance = this;

        /// <summary>Runs the command named first in the text; the host is the server, so every command runs here.</summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            // Only the first word picks the command, and the later words are dropped. The
            // command's flags, recordSubmit and console variables are ignored. The game passes the
            // remaining words to the command as its arguments.
            string[] words = cmd.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            if (!concommandCatalog.TryGetValue(words[0], out ConCommand c))
            {
                System.Console.WriteLine("[Warning:   Console] Unknown command: " + words[0]);
                return;
            }
            c.action(new ConCommandArgs { sender = sender });
        }
    }
}

namespace RoR2.ContentManagement
{
    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets);
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier { get; private set; }
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public readonly NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.itemDefs.Add(src.itemDefs.ToArray());
            dest.equipmentDefs.Add(src.equipmentDefs.ToArray());
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
        }
    }

    public class ContentLoadArgs
    {
        public float progress;
        public void ReportProgress(float value) => progress = value;
    }

    public class LoadStaticContentAsyncArgs : ContentLoadArgs { }

    public class GetContentPackAsyncArgs : ContentLoadArgs
    {
        public ContentPack output;
    }

    public class FinalizeAsyncArgs : ContentLoadArgs { }

    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);

    public static class ContentManager
    {
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        /// <summary>
        /// The game's start-up: collects the providers, runs each one's loading steps, gives the
        /// packs' content its catalog indices, then raises RoR2Application.onLoad once.
        /// </summary>
        public static void Load()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack>();
            foreach (IContentPackProvider p in providers)
            {
                // Each step is run to its end within this one call, one provider after another,
                // while the game drives these loading steps as coroutines over several frames.
                Run(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs { output = new ContentPack() };
                Run(p.GenerateContentPackAsync(args));
                Run(p.FinalizeAsync(new FinalizeAsyncArgs()));
                packs.Add(args.output);
            }
            BuffCatalog.SetBuffDefs(packs.SelectMany(p => p.buffDefs).ToArray());
            ItemCatalog.SetItemDefs(packs.SelectMany(p => p.itemDefs).ToArray());
            EquipmentDef[] equipment = packs.SelectMany(p => p.equipmentDefs).ToArray();
            for (int i = 0; i < equipment.Length; i++) equipment[i].equipmentIndex = (EquipmentIndex)i;
            BodyCatalog.SetBodyPrefabs(packs.SelectMany(p => p.bodyPrefabs).ToArray());
            RoR2Application.onLoad?.Invoke();
        }

        private static void Run(IEnumerator step)
        {
            while (step.MoveNext()) { }
        }
    }
}
