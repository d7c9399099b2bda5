using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace Parry
{
    // Harmony-patches Language.GetLocalizedStringByToken so that registered tokens are served
    // first, and also copies them into the current language's table.
    internal static class LGCompat
    {
        private static bool hooked;
        private static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        internal static Func<Dictionary<string, string>> Builder;

        internal static void Init(Harmony h)
        {
            // Guards against a second Init, which would subscribe Apply twice and install both
            // Harmony patches again.
            if (hooked) return;
            hooked = true;
            RoR2Application.onLoad += Apply;
            // A failure here is swallowed so the patches below are still installed and tokens
            // still get applied on load.
            try { Language.onCurrentLanguageChanged += Apply; }
            catch { }
            h.Patch(AccessTools.Method(typeof(Language), nameof(Language.GetLocalizedStringByToken),
                new[] { typeof(string) }), prefix: new HarmonyMethod(typeof(LGCompat), nameof(TokenPrefix)));
            // Vanilla's BuffIcon hides its stack-count text for buffs that don't stack. Re-enable
            // it and set the registered text after each refresh.
            var m = AccessTools.Method(typeof(BuffIcon), nameof(BuffIcon.UpdateIcon));
            var post = new HarmonyMethod(typeof(LGCompat), nameof(IconPostfix));
            h.Patch(m, postfix: post);
        }

        // Shortens key names for display: "Alpha5" becomes "5", "LeftShift" becomes "LShift".
        internal static string KeyName(KeyboardShortcut k)
        {
            string s = KeyLabel(k.MainKey);
            // Each modifier is prepended, so modifiers appear in reverse: LeftControl, LeftShift
            // with Alpha5 gives "LShift+LControl+5".
            foreach (KeyCode m in k.Modifiers) s = KeyLabel(m) + "+" + s;
            return s;
        }
        private static string KeyLabel(KeyCode c)
        {
            string s = c.ToString();
            if (s.StartsWith("Alpha")) s = s.Substring(5);
            if (s.StartsWith("Left")) s = "L" + s.Substring(4);
            if (s.StartsWith("Right")) s = "R" + s.Substring(5);
            return s;
        }

        internal static void Apply()
        {
            // Runs on both RoR2Application.onLoad and onCurrentLanguageChanged; rebuilds the
            // token set and writes it into the current language.
            try
            {
                // Cleared first so tokens the builder no longer returns stop being served by the
                // prefix.
                tokens.Clear();
                if (Builder != null)
                    foreach (KeyValuePair<string, string> kv in Builder())
                        tokens[kv.Key] = kv.Value;
                Language cur = Language.currentLanguage;
                // With no language table yet, tokens are still served through the prefix.
                if (cur == null || cur.stringsByToken == null) return;
                foreach (KeyValuePair<string, string> kv in tokens)
                    cur.stringsByToken[kv.Key] = kv.Value;
            }
            catch { }
        }

        internal static Dictionary<BuffDef, Func<string>> IconText = new Dictionary<BuffDef, Func<string>>();

        // The registered text func is asked on every icon refresh, so the shown text stays current.
        private static FieldInfo fStack;
        private static void IconPostfix(BuffIcon __instance)
        {
            try
            {
                if (!__instance || !__instance.buffDef || !IconText.TryGetValue(__instance.buffDef, out Func<string> f)) return;
                // Looked up once and cached; if the field isn't found it stays null and the lookup
                // repeats on each refresh.
                if (fStack == null) fStack = AccessTools.Field(typeof(BuffIcon), "stackCount");
                Component sc = fStack != null ? fStack.GetValue(__instance) as Component : null;
                if (!sc) return;
                // The text component can be disabled while its GameObject stays active, so force both.
                Behaviour bh = sc as Behaviour;
                if (bh) bh.enabled = true;
                sc.gameObject.SetActive(true);
                // Set through reflection so any component exposing a "text" property works.
                var p = sc.GetType().GetProperty("text");
                if (p != null) p.SetValue(sc, f(), null);
            }
            catch { }
        }

        private static bool TokenPrefix(string token, ref string __result)
        {
            string v;
            // The null check is needed because Dictionary.TryGetValue throws on a null key.
            if (token != null && tokens.TryGetValue(token, out v))
            {
                __result = v;
                // False skips the original lookup; true falls through to the game's own table.
                return false;
            }
            return true;
        }
        internal static void Add(Dictionary<string, string> d, BuffDef b, string name, string desc)
        {
            // Keys come from the buff's name, so a buff named "X" gets "LG_TOKEN_NAME_X"; a
            // missing buff adds nothing.
            if (b) { d["LG_TOKEN_NAME_" + b.name] = name; d["LG_TOKEN_DESCRIPTION_" + b.name] = desc; }
        }
    }
}
