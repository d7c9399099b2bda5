/*
 * Adds a parry ability to the game. It binds the config, creates five buffs that a content pack
 * provider registers, and uses Harmony to patch stat recalculation and damage intake. Request
 * relays a parry as a console command that runs on the server and opens the window on the sender
 * master's ParryState. While that state is in its window phase, the damage prefix rejects the next
 * qualifying hit and calls Parried. A stat postfix multiplies damage while the invincible or boost
 * buff is present, and configured sound tokens are resolved into event names whose banks are
 * loaded after the game finishes loading.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Parry
{
    [BepInPlugin(GUID, "Parry", "1.6.3")]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public class ParryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id and as the content pack identifier.
        /// </summary>
        public const string GUID = "custom.Parry";
        /// <summary>
        /// Console command name; Update registers it and Request submits it.
        /// </summary>
        internal const string Cmd = "parry_activate";

        internal static readonly Color Lvl1 = new Color(0.25f, 0.62f, 0.25f); // #409E40
        internal static readonly Color Lvl2 = new Color(0.40f, 0.92f, 0.40f); // #66EB66
        internal static readonly Color Lvl3 = new Color(0.78f, 1.00f, 0.78f); // #C7FFC7
        internal static readonly Color Pale = new Color(0.78f, 0.90f, 0.78f); // #C7E6C7

        internal static ManualLogSource Log;
        internal static ConfigEntry<KeyboardShortcut> Key;
        internal static ConfigEntry<bool> PlayersOnly;
        internal static ConfigEntry<bool> ScreenTint;
        internal static ConfigEntry<float> WindowTime;
        internal static ConfigEntry<float> InvulnTime;
        internal static ConfigEntry<float> BoostTime;
        internal static ConfigEntry<float> DamageMult;
        internal static ConfigEntry<float> CooldownTime;
        internal static ConfigEntry<float> WindowTint;
        internal static ConfigEntry<float> BoostTint;
        internal static ConfigEntry<float> InvulnTint;
        internal static ConfigEntry<string> ParrySound;
        internal static ConfigEntry<string> ActivateSound;
        internal static ConfigEntry<int> ParryRepeat;
        internal static ConfigEntry<float> LaserSeconds;
        internal static ConfigEntry<bool> CutActivate;
        /// <summary>
        /// Created in Awake, but their buffIndex stays None until the content pack is loaded, which
        /// is why Has checks it.
        /// </summary>
        internal static BuffDef ReadyBuff;
        internal static BuffDef WindowBuff;
        internal static BuffDef InvulnBuff;
        internal static BuffDef BoostBuff;
        internal static BuffDef CooldownBuff;

        /// <summary>
        /// Sound name taken from the slam impact effect; stays null if the lookup failed.
        /// </summary>
        private static string impactSound;
        /// <summary>
        /// Set on the first lookup attempt, so a failed lookup is never retried.
        /// </summary>
        private static bool impactLoaded;
        /// <summary>
        /// Sound events found per Addressables path. Empty results are cached too, so each prefab
        /// is loaded and scanned at most once.
        /// </summary>
        private static readonly Dictionary<string, List<string>> scanned = new Dictionary<string, List<string>>();

        private void Awake()
        {
            // All config entries are bound first because the patches, the builder and the sound
            // code read them later.
            Log = Logger;
            Key = Config.Bind("Controls", "ParryKey", new KeyboardShortcut(KeyCode.T), "Key that opens the parry window.");
            PlayersOnly = Config.Bind("General", "PlayersOnly", true, "Only player-controlled survivors can parry.");
            WindowTime = Config.Bind("Timing", "ParryWindow", 1f, "Seconds the parry window stays open after pressing the key.");
            InvulnTime = Config.Bind("Timing", "InvincibilityTime", 1f, "Seconds of invincibility after a successful parry.");
            BoostTime = Config.Bind("Timing", "DamageBoostTime", 5f, "Seconds of boosted damage after a successful parry (includes the invincibility).");
            DamageMult = Config.Bind("Timing", "DamageMultiplier", 2.5f, "Damage multiplier after a successful parry.");
            CooldownTime = Config.Bind("Timing", "Cooldown", 15f, "Cooldown after the window closes without a parry, or after the damage boost ends.");
            ScreenTint = Config.Bind("Visuals", "ScreenTint", true, "Green screen tint during the window and the boost.");
            WindowTint = Config.Bind("Visuals", "WindowTintStrength", 0.08f, "Tint opacity during the parry window.");
            InvulnTint = Config.Bind("Visuals", "InvincibleTintStrength", 0.38f, "Tint opacity during the invincibility right after a parry (strongest).");
            BoostTint = Config.Bind("Visuals", "BoostTintStrength", 0.16f, "Tint opacity during the rest of the damage boost.");
            // Tokens starting with @ are expanded by Resolve; any other token is played as a raw
            // sound event name.
            ParrySound = Config.Bind("Visuals", "ParrySoundV6", "@mithrix_impact,@falseson_laser", "Sound events (comma-separated) played on a successful parry. Special values: @mithrix_impact, @falseson_laser (False Son's Laser of the Father, stopped after FalseSonLaserSeconds), @deus_parry, @halcyonite_laser, @gilded_gong, @mithrix_swing, @mithrix_pizza.");
            LaserSeconds = Config.Bind("Visuals", "FalseSonLaserSeconds", 5f, "How long the False Son laser sound plays on a successful parry.");
            ParryRepeat = Config.Bind("Visuals", "ParrySoundRepeat", 3, "How many times the parry sound is layered (louder).");
            ActivateSound = Config.Bind("Visuals", "ActivateSoundV7", "@halcyonite_laser", "Sound events (comma-separated) played when the parry window opens. Default: the Halcyonite laser. Special values: @halcyonite_laser, @deus_parry, @gilded_gong, @mithrix_impact, @mithrix_swing, @mithrix_pizza.");
            CutActivate = Config.Bind("Visuals", "CutActivateSoundOnWindowEnd", false, "Stop the window-open sound when the window closes or the parry lands.");

            // The buffs are created before the IconText entry below is keyed by ReadyBuff and
            // before the provider adds them to its pack.
            CreateBuffs();
            // Each content load gets a new Provider, and its pack receives the five buffs.
            ContentManager.collectContentPackProviders += (add) => add(new Provider());

            var harmony = new Harmony(GUID);
            harmony.Patch(AccessTools.Method(typeof(CharacterBody), "RecalculateStats"),
                          postfix: new HarmonyMethod(typeof(ParryPlugin), nameof(RecalcPostfix)));
            // If TakeDamageProcess(DamageInfo) is not found, the prefix is attached to
            // TakeDamage(DamageInfo) instead.
            var dmg = AccessTools.Method(typeof(HealthComponent), "TakeDamageProcess", new Type[] { typeof(DamageInfo) })
                      ?? AccessTools.Method(typeof(HealthComponent), "TakeDamage", new Type[] { typeof(DamageInfo) });
            // Priority.First makes this prefix mark a parried hit rejected before other prefixes
            // on the same method run.
            harmony.Patch(dmg, prefix: new HarmonyMethod(typeof(ParryPlugin), nameof(TakeDamagePrefix)) { priority = Priority.First });

            CharacterBody.onBodyStartGlobal += OnBodyStart;
            // Bank loading waits for onLoad because it looks up body prefabs in BodyCatalog.
            RoR2Application.onLoad += LoadSoundBanks;
            LGCompat.Init(harmony);
            // The builder reads Key and DamageMult each time it runs, so every rebuild shows the
            // current key name and multiplier.
            LGCompat.Builder = () =>
            {
                var o = new Dictionary<string, string>();
                string keyName = LGCompat.KeyName(Key.Value);
                // For example, the default multiplier of 2.5 gives the text "2.5x".
                string mult = DamageMult.Value.ToString() + "x";
                LGCompat.Add(o, ReadyBuff, "Parry Ready", "Press <style=cIsDamage>[" + keyName + "]</style> to parry. A successful parry gives <style=cIsUtility>invincibility</style> and a <style=cIsDamage>damage boost</style>.");
                LGCompat.Add(o, WindowBuff, "Parrying", "The next hit is <style=cIsUtility>parried</style>.");
                LGCompat.Add(o, InvulnBuff, "Parried!", "<style=cIsUtility>Invincible</style> and damage multiplied by <style=cIsDamage>" + mult + "</style>.");
                LGCompat.Add(o, BoostBuff, "Parry Boost", "Damage multiplied by <style=cIsDamage>" + mult + "</style>.");
                LGCompat.Add(o, CooldownBuff, "Parry Recharging", "On cooldown.");
                return o;
            };
            LGCompat.IconText[ReadyBuff] = () => LGCompat.KeyName(Key.Value);
            // Any change to any setting in this config calls LGCompat.Apply.
            Config.SettingChanged += (s, a) => LGCompat.Apply();
            // The Risk of Options setup runs only when that plugin is installed. A failure there
            // is logged as a warning and does not stop the rest of Awake.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
            {
                try
                {
                    RiskOfOptionsCompat.Init();
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Risk of Options: " + ex.Message);
                }
            }
        }

        private void CreateBuffs()
        {
            // The colour follows the stage: ready, window and boost in the darker greens,
            // invincible in the lightest, and cooldown in the pale tint and stackable.
            ReadyBuff = MakeBuff("bdParryReady", Lvl1, false);
            WindowBuff = MakeBuff("bdParryWindow", Lvl2, false);
            InvulnBuff = MakeBuff("bdParryInvincible", Lvl3, false);
            BoostBuff = MakeBuff("bdParryBoost", Lvl2, false);
            CooldownBuff = MakeBuff("bdParryCooldown", Pale, true);
            // Icon from the game's own invincibility and curse buffs.
            var immHandle = Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/Common/bdImmune.asset");
            immHandle.Completed += (r) =>
            {
                if (r.Result)
                {
                    // All four non-cooldown buffs share the one immune icon.
                    ReadyBuff.iconSprite = WindowBuff.iconSprite = InvulnBuff.iconSprite = BoostBuff.iconSprite = r.Result.iconSprite;
                }
            };
            var curseHandle = Addressables.LoadAssetAsync<BuffDef>("RoR2/Base/EclipseRun/bdPermanentCurse.asset");
            curseHandle.Completed += (r) => { if (r.Result) CooldownBuff.iconSprite = r.Result.iconSprite; };
        }

        /// <summary>
        /// Builds a visible, non-debuff BuffDef; the cooldown flag decides both stacking and the
        /// isCooldown field.
        /// </summary>
        private static BuffDef MakeBuff(string name, Color c, bool cooldown)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.buffColor = c;
            // Only the cooldown buff can stack.
            b.canStack = cooldown;
            b.isDebuff = false;
            b.isHidden = false;
            try
            {
                // isCooldown is set only if the field exists on BuffDef; if it does not, or if
                // setting it throws, the buff keeps its default.
                AccessTools.Field(typeof(BuffDef), "isCooldown")?.SetValue(b, cooldown);
            }
            catch
            {
            }
            return b;
        }

        /// <summary>
        /// True only on the frame the main key goes down while every modifier is held. Keys that
        /// are not modifiers are not checked, and KeyCode.None disables the shortcut.
        /// </summary>
        internal static bool Pressed(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None)
            {
                return false;
            }
            var input = UnityInput.Current;
            if (!input.GetKeyDown(k.MainKey))
            {
                return false;
            }
            foreach (var m in k.Modifiers)
            {
                if (!input.GetKey(m))
                {
                    return false;
                }
            }
            return true;
        }

        // Loads the sound banks of the bodies the configured sounds come from.
        private static void LoadSoundBanks()
        {
            try
            {
                // Both settings are joined so one Contains check covers either of them. For
                // example, "@falseson_laser" matches both "@falseson" and "@falseson_laser", which
                // adds FalseSonBossBody and FalseSonBody.
                string wanted = (ParrySound.Value ?? string.Empty) + "," + (ActivateSound.Value ?? string.Empty);
                var prefabs = new List<string>();
                if (wanted.Contains("@mithrix"))
                {
                    prefabs.Add("BrotherBody");
                }
                if (wanted.Contains("@falseson"))
                {
                    prefabs.Add("FalseSonBossBody");
                }
                if (wanted.Contains("@falseson_laser"))
                {
                    prefabs.Add("FalseSonBody");
                }
                if (wanted.Contains("@halcyonite"))
                {
                    prefabs.Add("HalcyoniteBody");
                }
                if (wanted.Contains("@gilded_gong"))
                {
                    prefabs.Add("TitanGoldBody");
                }
                // A set, because the same bank can be declared on several of the prefabs.
                var banks = new HashSet<string>();
                // The False Son laser also needs the "char_falseson" bank.
                if (wanted.Contains("@falseson_laser"))
                {
                    banks.Add("char_falseson");
                }
                foreach (string prefab in prefabs)
                {
                    // A body missing from the catalog is skipped without a warning.
                    var body = BodyCatalog.FindBodyPrefab(prefab);
                    if (!body)
                    {
                        continue;
                    }
                    // Bank names come from two kinds of components, including those on inactive
                    // children; empty names are ignored.
                    foreach (var bank in body.GetComponentsInChildren<AkBank>(true))
                    {
                        string n = bank == null || bank.data == null ? null : bank.data.Name;
                        if (!string.IsNullOrEmpty(n))
                        {
                            banks.Add(n);
                        }
                    }
                    foreach (var bank in body.GetComponentsInChildren<RoR2.WwiseUtils.SoundbankLoader>(true))
                    {
                        if (bank == null || bank.soundbankStrings == null)
                        {
                            continue;
                        }
                        foreach (string n in bank.soundbankStrings)
                        {
                            if (!string.IsNullOrEmpty(n))
                            {
                                banks.Add(n);
                            }
                        }
                    }
                }
                var loaded = new List<string>();
                foreach (string bank in banks)
                {
                    try
                    {
                        // Each bank is loaded on its own, so one failure is logged and the rest
                        // still load.
                        AkBankManager.LoadBank(bank, false, false);
                        loaded.Add(bank);
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("Sound bank " + bank + ": " + ex.Message);
                    }
                }
                if (loaded.Count > 0)
                {
                    Log.LogInfo("Parry sounds: loaded sound banks " + string.Join(", ", loaded.ToArray()) + ".");
                }
                else
                {
                    // Reached when no bank was loaded, either because none was found or because
                    // every load threw.
                    Log.LogWarning("Parry sounds: no sound banks found for " + string.Join(", ", prefabs.ToArray()) + ". If the parry is silent, install SoundFixer.");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Parry sound banks: " + ex.Message);
            }
        }

        // Every sound event declared in the prefab's own components.
        private static List<string> SoundsIn(string path)
        {
            List<string> found;
            // A cached list is returned as is, including an empty one from a scan that failed.
            if (scanned.TryGetValue(path, out found))
            {
                return found;
            }
            found = new List<string>();
            try
            {
                // WaitForCompletion blocks the calling thread until the prefab has loaded.
                GameObject prefab = Addressables.LoadAssetAsync<GameObject>(path).WaitForCompletion();
                if (prefab)
                {
                    foreach (var mb in prefab.GetComponentsInChildren<Component>(true))
                    {
                        if (!mb)
                        {
                            continue;
                        }
                        // Every string field of every component, public or private, is checked,
                        // including components on inactive children.
                        foreach (FieldInfo f in mb.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                        {
                            if (f.FieldType != typeof(string))
                            {
                                continue;
                            }
                            var v = f.GetValue(mb) as string;
                            // Only values starting with "Play_" (case-insensitive) are kept,
                            // without duplicates and in the order they are found.
                            if (!string.IsNullOrEmpty(v) && v.StartsWith("Play_", StringComparison.OrdinalIgnoreCase) && !found.Contains(v))
                            {
                                found.Add(v);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Sound scan " + path + ": " + ex.Message);
            }
            Log.LogInfo("Sounds in " + path + ": " + (found.Count > 0 ? string.Join(", ", found.ToArray()) : "none"));
            scanned[path] = found;
            return found;
        }

        /// <summary>
        /// Returns the first sound found in the first path that has any; returns null if none of
        /// them do.
        /// </summary>
        private static string FirstSound(params string[] paths)
        {
            foreach (string p in paths)
            {
                List<string> list = SoundsIn(p);
                if (list.Count > 0)
                {
                    return list[0];
                }
            }
            return null;
        }

        /// <summary>
        /// A lazy iterator that yields zero or more sound event names for a token; nothing runs
        /// until it is enumerated.
        /// </summary>
        private static IEnumerable<string> Resolve(string token)
        {
            switch (token)
            {
                case "@deus_parry":
                    {
                        string s = FirstSound(
                            "RoR2/DLC3/Parry/ParryEffect.prefab",
                            "RoR2/DLC3/Parry/ParryOrbEffect.prefab",
                            "RoR2/DLC3/Parry/ParryHalo.prefab");
                        if (!string.IsNullOrEmpty(s))
                        {
                            yield return s;
                        }
                        break;
                    }
                case "@gilded_gong":
                    {
                        string s = FirstSound(
                            "RoR2/DLC2/Elites/EliteAurelionite/AffixAurelionitePreStrikeProjectile.prefab",
                            "RoR2/DLC2/Elites/EliteAurelionite/AffixAurelionitePreFistGhost.prefab",
                            "RoR2/DLC2/Elites/EliteAurelionite/EliteAurelioniteSummonPillarVFX.prefab",
                            "RoR2/DLC2/Elites/EliteAurelionite/AffixAurelioniteStrikeEffect.prefab");
                        if (!string.IsNullOrEmpty(s))
                        {
                            yield return s;
                        }
                        break;
                    }
                case "@halcyonite_laser":
                    {
                        string s = null;
                        try
                        {
                            // The state's static sound string is preferred; the prefab scan runs
                            // only if it is empty or its read throws.
                            s = EntityStates.Halcyonite.TriLaser.attackSoundString;
                        }
                        catch
                        {
                        }
                        if (string.IsNullOrEmpty(s))
                        {
                            s = FirstSound(
                                "RoR2/DLC2/Halcyonite/LaserTriLaser.prefab",
                                "RoR2/DLC2/Halcyonite/MuzzleflashTriLaser.prefab",
                                "RoR2/DLC2/Halcyonite/ExplosionTriLaser.prefab");
                        }
                        if (!string.IsNullOrEmpty(s))
                        {
                            yield return s;
                        }
                        break;
                    }
                case "@mithrix_swing":
                    {
                        // Mithrix's melee swing/hammer sound.
                        string s = null;
                        try
                        {
                            s = EntityStates.BrotherMonster.WeaponSlam.attackSoundString;
                        }
                        catch
                        {
                        }
                        if (!string.IsNullOrEmpty(s))
                        {
                            yield return s;
                        }
                        break;
                    }
                case "@mithrix_impact":
                case "@mithrix_slam":
                    {
                        // Mithrix's ground-slam impact, taken from the slam impact effect.
                        if (!impactLoaded)
                        {
                            // The flag is set before the try, so the lookup runs once whether it
                            // succeeds or not.
                            impactLoaded = true;
                            try
                            {
                                GameObject effect = EntityStates.BrotherMonster.WeaponSlam.slamImpactEffect;
                                if (!effect)
                                {
                                    // If the state's static effect is unset, the impact prefab is
                                    // loaded synchronously instead.
                                    effect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Brother/BrotherSlamImpact.prefab").WaitForCompletion();
                                }
                                EffectComponent ec = effect ? effect.GetComponent<EffectComponent>() : null;
                                impactSound = ec ? ec.soundName : null;
                            }
                            catch
                            {
                            }
                        }
                        // "@mithrix_slam" yields the swing sound first and then the impact sound;
                        // "@mithrix_impact" yields only the impact.
                        if (token == "@mithrix_slam")
                        {
                            string hit = null;
                            try
                            {
                                hit = EntityStates.BrotherMonster.WeaponSlam.attackSoundString;
                            }
                            catch
                            {
                            }
                            if (!string.IsNullOrEmpty(hit))
                            {
                                yield return hit;
                            }
                        }
                        if (!string.IsNullOrEmpty(impactSound))
                        {
                            yield return impactSound;
                        }
                        break;
                    }
                case "@mithrix_pizza":
                    {
                        // Mithrix's ultimate: entering it and channelling it.
                        string enter = null, channel = null;
                        try
                        {
                            enter = EntityStates.BrotherMonster.UltEnterState.soundString;
                        }
                        catch
                        {
                        }
                        try
                        {
                            channel = EntityStates.BrotherMonster.UltChannelState.enterSoundString;
                        }
                        catch
                        {
                        }
                        if (!string.IsNullOrEmpty(enter))
                        {
                            yield return enter;
                        }
                        if (!string.IsNullOrEmpty(channel))
                        {
                            yield return channel;
                        }
                        break;
                    }
                // This token yields no event here; LoadSoundBanks only uses it to pick banks.
                case "@falseson_laser":
                    break;
                default:
                    // An unknown token is passed through unchanged as a raw event name.
                    yield return token;
                    break;
            }
        }

        // Plays every sound named in the comma-separated list. Returns the playing ids
        // so they can be stopped later.
        internal static List<uint> PlayAll(string list, GameObject go, int repeat = 1)
        {
            // An empty or null list returns an empty id list instead of null.
            var ids = new List<uint>();
            if (string.IsNullOrEmpty(list))
            {
                return ids;
            }
            // Empty tokens, such as those from "a,,b" or a trailing comma, are skipped after
            // trimming.
            foreach (string raw in list.Split(','))
            {
                string token = raw.Trim();
                if (token.Length == 0)
                {
                    continue;
                }
                foreach (string ev in Resolve(token))
                {
                    // A repeat of 0 or less still plays once. With the default repeat of 3 and a
                    // token that resolves to two events, six ids are returned.
                    for (int i = 0; i < Mathf.Max(1, repeat); i++)
                    {
                        ids.Add(Util.PlaySound(ev, go));
                    }
                }
            }
            return ids;
        }

        internal static bool Has(CharacterBody b, BuffDef d)
        {
            // False for a missing body or def, and for a buff that has no index yet because its
            // content pack has not loaded.
            return b && d && d.buffIndex != BuffIndex.None && b.HasBuff(d);
        }

        // Damage boosts are applied after the stat recalculation.
        private static void RecalcPostfix(CharacterBody __instance)
        {
            if (!__instance)
            {
                return;
            }
            if (Has(__instance, InvulnBuff) || Has(__instance, BoostBuff))
            {
                // Applied after the game's own recalculation, on top of the computed damage; a
                // negative multiplier is clamped to 0. For example, 12 damage with 2.5 becomes 30.
                __instance.damage *= Mathf.Max(0f, DamageMult.Value);
            }
        }

        private static void OnBodyStart(CharacterBody body)
        {
            if (!body)
            {
                return;
            }
            // Every body on every peer gets visuals; the parry logic below only runs on the
            // server.
            if (!body.GetComponent<ParryVisuals>())
            {
                body.gameObject.AddComponent<ParryVisuals>();
            }
            if (NetworkServer.active && body.master)
            {
                // With PlayersOnly on, bodies without a player controller get no ParryState, so
                // they can never parry.
                if (PlayersOnly.Value && !body.master.playerCharacterMasterController)
                {
                    return;
                }
                // The state is kept on the master and reused for each new body that master gets,
                // with OnNewBody passing the new body in.
                var state = body.master.GetComponent<ParryState>() ?? body.master.gameObject.AddComponent<ParryState>();
                state.OnNewBody(body);
            }
        }

        // Reject the incoming hit and parry. Priority.First so the hit is rejected before
        // other prefixes see it.
        private static void TakeDamagePrefix(HealthComponent __instance, DamageInfo damageInfo)
        {
            try
            {
                // Parries are resolved only on the server, and a hit that is already rejected is
                // left alone.
                if (!NetworkServer.active || damageInfo == null || damageInfo.rejected || !__instance || !__instance.body || !__instance.body.master)
                {
                    return;
                }
                var state = __instance.body.master.GetComponent<ParryState>();
                // Only an open window catches hits; any other phase lets the damage through.
                if (!state || state.phase != ParryState.Phase.Window)
                {
                    return;
                }
                // Hits without damage are only parried when they carry these damage types.
                var t = damageInfo.damageType.damageType;
                // A hit is skipped only when it has no positive damage and none of the damage-type
                // bits in this mask is set.
                if (((uint)t & 327680u) == 0 && damageInfo.damage <= 0f)
                {
                    return;
                }
                // Marking the hit rejected before Parried means one hit both triggers the parry
                // and is blocked.
                damageInfo.rejected = true;
                state.Parried();
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }

        private class Provider : IContentPackProvider
        {
            /// <summary>
            /// Must match the identifier set on the pack below.
            /// </summary>
            public string identifier => GUID;

            public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
            {
                try
                {
                    // ContentPack.identifier is read-only, so it is set through reflection.
                    var prop = AccessTools.Property(typeof(ContentPack), "identifier");
                    if (prop != null)
                    {
                        prop.SetValue(pack, GUID, null);
                    }
                }
                catch
                {
                }
                // The five buffs from CreateBuffs; they get their buff indices once the game
                // registers this pack.
                pack.buffDefs.Add(new[] { ReadyBuff, WindowBuff, InvulnBuff, BoostBuff, CooldownBuff });
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
            {
                // The fully filled static pack is copied into the output that the content manager
                // reads.
                ContentPack.Copy(pack, args.output);
                args.ReportProgress(1f);
                yield break;
            }

            public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
            {
                args.ReportProgress(1f);
                yield break;
            }

            /// <summary>
            /// One pack per provider, filled in LoadStaticContentAsync before
            /// GenerateContentPackAsync copies it.
            /// </summary>
            private readonly ContentPack pack = new ContentPack();
        }

        // Parry request relayed from the client, so it works in multiplayer as well.
        internal static void Request(CharacterBody body)
        {
            // Finds the local user controlling the body and submits the command as that network
            // user. Nothing is sent if no local user matches.
            try
            {
                foreach (LocalUser lu in LocalUserManager.readOnlyLocalUsersList)
                {
                    if (lu != null && lu.cachedBody == body && lu.currentNetworkUser)
                    {
                        RoR2.Console.instance.SubmitCmd(lu.currentNetworkUser, Cmd, false);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }

        private void Update()
        {
            // The console only collects its commands on startup, so the parry command has
            // to be registered afterwards.
            try
            {
                // Checked every frame until the console exists, then once per frame for the key.
                // Re-adding it is skipped while it is still in the catalog.
                var con = RoR2.Console.instance;
                if (con && con.concommandCatalog != null && !con.concommandCatalog.ContainsKey(Cmd))
                {
                    // ExecuteOnServer makes a client's submission run ParryCommand on the server
                    // with that client as the sender.
                    con.concommandCatalog[Cmd] = new RoR2.Console.ConCommand
                    {
                        flags = ConVarFlags.ExecuteOnServer,
                        helpText = "Open the parry window.",
                        action = ParryCommand
                    };
                }
            }
            catch
            {
            }
        }

        private static void ParryCommand(ConCommandArgs args)
        {
            try
            {
                // The window opens only on the server; a command that arrives on a client does
                // nothing.
                if (!NetworkServer.active)
                {
                    return;
                }
                // A sender with no master, or a master without a ParryState (for example a
                // non-player when PlayersOnly is on), opens nothing.
                var master = args.sender ? args.sender.master : null;
                var state = master ? master.GetComponent<ParryState>() : null;
                if (state)
                {
                    state.Open();
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
            }
        }
    }
}
