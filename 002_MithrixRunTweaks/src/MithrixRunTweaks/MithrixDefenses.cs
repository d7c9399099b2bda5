using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

namespace MithrixRunTweaks {
	internal static class MithrixDefenses {
		// Mithrix's defenses: a configurable super armor in place of his vanilla one (RoR2.BrotherSuperArmorController), uncapped adaptive armor,
		// a soft cap on single-hit damage, extra HP, no barrier, an instant-kill pizza, a timed return of stolen items and a fixed attack
		// pattern in phase 4. All of it runs on the server only.

		private static readonly string[] MithrixBodies = {"BrotherBody", "BrotherHurtBody", "BrotherHurtBodyP3"};
		private static readonly HashSet<BodyIndex> mithrixIdx = new HashSet<BodyIndex>();
		private static ConfigEntry<bool> requireKarma;
		private class Rule {
			public ConfigEntry<bool> enabled;
			public ConfigEntry<float> thresholdPercent;
			public ConfigEntry<float> duration;
			// Damage (as a fraction of his full combined health) he must take before the super armor starts.
			// Bound for phases 1, 3 and 4 only.
			public float Threshold => Mathf.Max(0.001f, thresholdPercent.Value / 100f);
		}
		/// <summary>
		/// Sized 5 so that the phase number can be used directly as the index.
		/// </summary>
		private static readonly Rule[] rules = new Rule[5];
		private static ConfigEntry<bool> adaptiveEnabled;
		private static ConfigEntry<int> adaptiveStacks;
		private static int requiredKarma = 1;                                       // Vanilla Mithrix's Karma requirement

		// Phase tracking: the number of the encounter's last phase state, reset to 0 at every stage start.
		private static int mithrixPhase;
		internal class ArmorTracker : MonoBehaviour {
			public float damageAccumulated;
			public int phase = -1;
			public float readyAt;
		}

		internal static void Init(ConfigFile cfg, Harmony h) {
			requireKarma = cfg.Bind("Mithrix Super Armor", "RequireKarma", false, "Off (default): Mithrix always has the super armor, whether or not Karma is on. On: only when the run's Karma meets his vanilla requirement (Karma 1).");
			rules[1] = MakeRule(cfg, 1, 20f, 1f);
			rules[3] = MakeRule(cfg, 3, 10f, 1f);
			rules[4] = MakeRule(cfg, 4, 20f, 1f);
			healthMult = cfg.Bind("Mithrix Health", "Phase1And3Multiplier", 2f, "Mithrix's max HP multiplier in phases 1 and 3 (phase 4 is unchanged): his base HP and HP per level are multiplied, so the game's own boss scaling multiplies on top. 1 = vanilla. Needs a restart.");
			blockBarrier = cfg.Bind("Mithrix Health", "BlockBarrier", true, "Mithrix can't have barrier (temporary HP) from anything: items that give enemies barrier, items he steals in phase 4, other mods, and so on.");
			logHealth = cfg.Bind("Debug", "LogMithrixHealth", false, "Write Mithrix's health, shield, barrier, buffs and items to the log when he spawns and every 10 seconds, and log what gave him barrier or pushed his health over max. Needs a restart.");
			phase4HealthMult = cfg.Bind("Mithrix Health", "Phase4Multiplier", 2f, "Mithrix's max HP multiplier in phase 4 (base HP and HP per level, so the game's boss scaling multiplies on top). 1 = vanilla. Needs a restart.");
			pizzaInstakill = cfg.Bind("Mithrix Pizza", "AlwaysInstakill", true, "Mithrix's pizza (the rotating laser lines of his ultimate) kills whoever it hits outright, through every kind of invincibility, one-shot protection, Safer Spaces, Tougher Times, shields and barrier. Revive items still work afterwards.");
			itemReturnInterval = cfg.Bind("Mithrix Phase 4", "ItemReturnInterval", 120f, "Every this many seconds in phase 4 (counted from when he has finished stealing), Mithrix gives one item back to the next player in line, on top of the items he gives back when he is hit. Stops softlocks. 0 = off.");
			p4PatternConfig = cfg.Bind("Mithrix Phase 4", "AttackPattern", "shards,shards,slam,shards,shards,pizza", "Phase 4 Mithrix's attacks in this order, over and over: shards = a needle burst (his lunar shards until he runs out), slam = his lunar orb slam, pizza = his ultimate (the rotating laser lines, an instant kill). His other attacks are left alone. Empty = vanilla AI. Needs a restart.");
			p4Cooldown = cfg.Bind("Mithrix Phase 4", "AttackCooldown", 3f, "Minimum seconds between the end of one attack and the start of the next in phase 4 (needle bursts, the lunar orb slam, the pizza and his other attacks). Only with an AttackPattern. 0 = none.");
			p4SlamSelfDamage = cfg.Bind("Mithrix Phase 4", "OrbSlamSelfDamage", false, "Vanilla: Mithrix's lunar orb slam costs him 8% of his current health. Off (default): it doesn't.");
			ParsePattern();
			armorCooldown = cfg.Bind("Mithrix Super Armor", "Cooldown", 5f, "Seconds after super armor ends before it can start again. Damage dealt in that time doesn't count towards the next one. 0 = no cooldown.");
			adaptiveEnabled = cfg.Bind("Mithrix Adaptive Armor", "Enabled", true, "Give Mithrix adaptive armor (vanilla Adaptive Armor with extra stacks and no cap). Each phase starts from zero.");
			adaptiveStacks = cfg.Bind("Mithrix Adaptive Armor", "Stacks", 2, "Adaptive Armor stacks. Every stack gives +30 armor per 1% of max HP lost, with no cap; it all decays at 40 armor per second.");
			softCap = cfg.Bind("Mithrix Soft Damage Cap", "Enabled", true, "Damage from a single hit above CapPercent of Mithrix's max HP is reduced. Checked after armor.");
			capPercent = cfg.Bind("Mithrix Soft Damage Cap", "CapPercent", 5f, "Soft cap threshold, percent of max HP.");
			excessMult = cfg.Bind("Mithrix Soft Damage Cap", "ExcessMultiplier", 0.5f, "Multiplier for the part of a hit above the cap (0.5 = halved).");
			// His vanilla super armor settings (buff, Karma requirement, effect) are read from his body prefab once it has loaded.
			Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Brother/BrotherBody.prefab").Completed += handle => ReadMithrixArmor(handle.Result);
			RoR2Application.onLoad += ResolveBodies;
			// With the phase back at 0, Phase() uses the body name until the first encounter phase
			// state is entered on the new stage.
			Stage.onStageStartGlobal += s => mithrixPhase = 0;
			CharacterBody.onBodyStartGlobal += OnBodyStart;

			var takeDamage = MithrixRunTweaksPlugin.TakeDamageMethod();
			// Armor: wraps the hit at normal priority.
			h.Patch(takeDamage, prefix: new HarmonyMethod(typeof(ArmorPatch), "Prefix"),
				postfix: new HarmonyMethod(typeof(ArmorPatch), "Postfix"));
			// The cap: its prefix runs first (before the armor's), caches the real HP totals for the adaptive armor boost, then reduces the excess damage.
			h.Patch(takeDamage,
				prefix: new HarmonyMethod(typeof(CapPatch), "Prefix") { priority = Priority.First },
				postfix: new HarmonyMethod(typeof(CapPatch), "Postfix"));
			// Vanilla Mithrix's own super armor stays off while this mod's rule for the phase is on.
			h.Patch(AccessTools.Method(typeof(BrotherSuperArmorController), "OnDamageDealtServer"),
				prefix: new HarmonyMethod(typeof(MithrixDefenses), nameof(VanillaArmorPrefix)));
			// Barrier: Mithrix can't have any, from any source.
			h.Patch(AccessTools.Method(typeof(HealthComponent), nameof(HealthComponent.AddBarrier), new[] {typeof(float)}),
				prefix: new HarmonyMethod(typeof(MithrixDefenses), nameof(AddBarrierPrefix)));
			// Pizza: Mithrix's ultimate (his rotating laser lines) is an instant kill: armor, invincibility, God mode, shield and barrier
			// don't protect anyone. Highest priority on TakeDamage, so it runs before every other prefix. Revive items still work.
			h.Patch(takeDamage, prefix: new HarmonyMethod(typeof(MithrixDefenses), nameof(PizzaPrefix)) { priority = 10000 });
			// Phase 4 items: on a timer, Mithrix gives one stolen item back to the next player in line.
			RoR2Application.onFixedUpdate += Phase4Tick;
			// Health: a per-tick scan that logs his health, takes away barrier and sets health over max back to max.
			RoR2Application.onFixedUpdate += HealthTick;
			// Phase 4 attack pattern: a fixed sequence of attacks, repeated; his other attacks are left to the game.
			RoR2Application.onFixedUpdate += P4PatternTick;
			// ParsePattern has already run (after AttackPattern was bound), so an empty pattern
			// never installs the skill gates. A pattern changed later needs a restart.
			if (p4Steps.Length > 0) {
				h.Patch(AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.IsReady)),
					prefix: new HarmonyMethod(typeof(MithrixDefenses), nameof(SkillGatePrefix)));
				h.Patch(AccessTools.Method(typeof(GenericSkill), nameof(GenericSkill.CanExecute)),
					prefix: new HarmonyMethod(typeof(MithrixDefenses), nameof(SkillGatePrefix)));
			}
			h.Patch(AccessTools.Method(typeof(FistSlam), nameof(FistSlam.OnEnter)),
				prefix: new HarmonyMethod(typeof(MithrixDefenses), nameof(FistSlamEnterPrefix)));
			// The setter watches are only installed if logging was on at startup.
			if (logHealth.Value) {
				TryPatchSetter(h, nameof(HealthComponent.Networkbarrier), nameof(BarrierSetterPrefix));
				TryPatchSetter(h, nameof(HealthComponent.Networkhealth), nameof(HealthSetterPrefix));
			}
			h.Patch(AccessTools.Method(typeof(EntityStateMachine), nameof(EntityStateMachine.SetState), new[] {typeof(EntityState)}),
				postfix: new HarmonyMethod(typeof(MithrixDefenses), nameof(SetStatePostfix)));
			MithrixRunTweaksPlugin.Log.LogInfo("Mithrix defenses on: super armor every " + rules[1].thresholdPercent.Value + "% / " + rules[3].thresholdPercent.Value + "% / " + rules[4].thresholdPercent.Value
				+ "% of max HP (phases 1 / 3 / 4), uncapped adaptive armor, soft damage cap, HP x" + healthMult.Value + " in phases 1 and 3.");
		}

		private static Rule MakeRule(ConfigFile cfg, int phase, float threshold, float duration) {
			var section = "Mithrix Super Armor - Phase " + phase;
			return new Rule {
				enabled = cfg.Bind(section, "Enabled", true, "Give Mithrix super armor in phase " + phase + " (replaces his vanilla super armor values)."),
				thresholdPercent = cfg.Bind(section, "HealthThresholdPercent", threshold, "Super armor starts every time this percent of max HP is lost."),
				duration = cfg.Bind(section, "Duration", duration, "Super armor duration in seconds."),
			};
		}

		private static void ResolveBodies() {
			mithrixIdx.Clear();
			foreach (var name in MithrixBodies) {
				var index = BodyCatalog.FindBodyIndex(name);
				if (index != BodyIndex.None) {
					mithrixIdx.Add(index);
				}
			}
			ApplyHealth();
		}

		// Multiplied once, when both his bodies are loaded and catalogued before he can spawn.
		private static bool healthApplied;
		private static void ApplyHealth() {
			if (healthApplied) {
				return;
			}
			// Set before scaling so that a repeated onLoad can't multiply the prefab's HP a second
			// time. Doing it twice would square the multiplier.
			healthApplied = true;
			ScaleBody("BrotherBody", healthMult.Value, "phases 1 and 3");
			ScaleBody("BrotherHurtBody", phase4HealthMult.Value, "phase 4");
		}

		private static void ScaleBody(string bodyName, float value, string label) {
			try {
				// 1 means no change. Zero or negative values are ignored instead of wiping his HP.
				if (value <= 0f || value == 1f) {
					return;
				}
				var bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
				var body = bodyPrefab ? bodyPrefab.GetComponent<CharacterBody>() : null;
				if (!body) {
					MithrixRunTweaksPlugin.Log.LogWarning(bodyName + " not found; Mithrix's " + label + " HP is unchanged.");
					return;
				}
				var baseMax = body.baseMaxHealth;
				var levelMax = body.levelMaxHealth;
				body.baseMaxHealth = baseMax * value;
				body.levelMaxHealth = levelMax * value;
				MithrixRunTweaksPlugin.Log.LogInfo("Mithrix (" + label + ") HP x" + value + ": base " + baseMax + " -> " + body.baseMaxHealth + ", per level " + levelMax + " -> " + body.levelMaxHealth + ".");
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogWarning("Mithrix " + label + " HP: " + e.Message);
			}
		}

		private static BuffDef armorBuff;
		private static GameObject applicationEffect;

		private static void ReadMithrixArmor(GameObject brotherPrefab) {
			try {
				var controller = brotherPrefab ? brotherPrefab.GetComponentInChildren<BrotherSuperArmorController>(true) : null;
				if (controller) {
					var t = Traverse.Create(controller);
					var buff = t.Field("buffToApply").GetValue<BuffDef>();
					if (buff) {
						armorBuff = buff;
					}
					requiredKarma = t.Field("requiredKarma").GetValue<int>();
					applicationEffect = t.Field("applicationEffectPrefab").GetValue<GameObject>();
				} else {
					MithrixRunTweaksPlugin.Log.LogWarning("Mithrix's vanilla super armor wasn't found; using defaults.");
				}
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogError(e);
			}
			// The fallback buff is also used when reading the prefab threw, so the armor can still
			// work without the prefab's buff.
			if (!armorBuff) {
				armorBuff = DLC4Content.Buffs.DamageReduction;
			}
		}

		internal static bool IsMithrix(CharacterBody b) {
			// Bodies on the player team are left out even though they use the same body index.
			return b && b.bodyIndex != BodyIndex.None && mithrixIdx.Contains(b.bodyIndex)
				&& (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player);
		}

		// Without a recorded encounter phase, the body tells the phase.
		private static int Phase(CharacterBody b) {
			if (mithrixPhase > 0) {
				return mithrixPhase;
			}
			var body = BodyCatalog.GetBodyName(b.bodyIndex);
			return body == "BrotherHurtBodyP3" ? 3 : body == "BrotherHurtBody" ? 4 : 1;
		}

		private static Rule RuleFor(CharacterBody b) {
			var p = Phase(b);
			// Only indices 1, 3 and 4 have rules. Phase 2 (and any other number) gets null, which
			// leaves both this mod's armor and the vanilla handler's bypass off.
			return p >= 1 && p < rules.Length ? rules[p] : null;
		}

		// Boss phase tracking: the encounter's phase states end in their phase number. SetState is patched for every entity state, so only the
		// state's type name is checked.
		private static void SetStatePostfix(EntityState newState) {
			if (newState == null) {
				return;
			}
			try {
				// The pattern hook has its own catch, so an error there can't stop the phase
				// tracking below it.
				P4StateEntered(newState);
			} catch {
			}
			var t = newState.GetType().FullName;
			// Only the last character is parsed, so a name ending in "Phase4" gives 4. Encounter
			// state names that don't end in a digit leave the phase as it was.
			if (t != null && t.StartsWith("EntityStates.Missions.BrotherEncounter.Phase", StringComparison.Ordinal) && int.TryParse(t.Substring(t.Length - 1), out var phase)) {
				mithrixPhase = phase;
			}
		}

		// Configurable Karma requirement: off (default) means always on; on means the run's Karma must meet Mithrix's vanilla requirement.
		private static bool KarmaAllows() {
			if (!requireKarma.Value) {
				return true;
			}
			var km = KarmaManager.instance;
			if (!km || !km.IsKarmaEnabled()) {
				return false;
			}
			return km.GetEffectiveKarma() >= requiredKarma;
		}

		// The vanilla controller stops while ours is used.
		private static bool VanillaArmorPrefix(BrotherSuperArmorController __instance) {
			try {
				if (!__instance) {
					return true;
				}
				var body = Traverse.Create(__instance).Field("body").GetValue<CharacterBody>();
				if (!body) {
					body = __instance.GetComponent<CharacterBody>();
				}
				if (IsMithrix(body)) {
					var r = RuleFor(body);
					// Vanilla's handler is skipped only where this mod's rule for the phase is on.
					// In phases without a rule, vanilla's super armor runs as usual.
					if (r != null && r.enabled.Value) {
						return false;
					}
				}
			} catch {
			}
			return true;
		}

		// Mithrix can't have barrier: anything that tries to add barrier to him is dropped.
		private static bool AddBarrierPrefix(HealthComponent __instance) {
			try {
				if (blockBarrier.Value && __instance && IsMithrix(__instance.body)) {
					return false;
				}
			} catch {
			}
			return true;
		}

		private static bool NameStarts(GameObject go, string[] prefixes) {
			if (!go) {
				return false;
			}
			var name = go.name;
			foreach (var p in prefixes) {
				if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}
			}
			return false;
		}

		// Hits from his pizza projectiles (not the static ones) kill outright, unless they come from his haunt, hit Mithrix himself or the attacker's own team.
		private static readonly string[] PizzaNames = {"BrotherUltLineProjectile", "UmbralUltLine", "P4UltLine", "StaticUltLine"};
		private static readonly string[] PizzaExclude = {"BrotherUltLineProjectileStatic"};
		private static bool PizzaPrefix(HealthComponent __instance, DamageInfo damageInfo) {
			try {
				if (!pizzaInstakill.Value || !NetworkServer.active || damageInfo == null || !__instance || !__instance.alive) {
					return true;
				}
				var inflictor = damageInfo.inflictor;
				// The exclusion is needed because the static line's name starts with
				// "BrotherUltLineProjectile" and would match that prefix. Matching ignores case.
				if (!NameStarts(inflictor, PizzaNames) || NameStarts(inflictor, PizzaExclude)) {
					return true;
				}
				if (damageInfo.attacker && damageInfo.attacker.name.IndexOf("BrotherHaunt", StringComparison.OrdinalIgnoreCase) >= 0) {
					return true;
				}
				var body = __instance.body;
				if (!body || IsMithrix(body) || damageInfo.attacker == body.gameObject) {
					return true;
				}
				var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
				// Same-team hits are excluded, so a pizza never kills the attacker's own allies.
				if (attackerBody && attackerBody.teamComponent && body.teamComponent && attackerBody.teamComponent.teamIndex == body.teamComponent.teamIndex) {
					return true;
				}
				// First in the pipeline (highest TakeDamage priority): runs before every other prefix on the hit.
				damageInfo.rejected = true;
				__instance.Suicide(damageInfo.attacker, inflictor, damageInfo.damageType);
				return false;
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogWarning("Pizza: " + e.Message);
				return true;
			}
		}

		private static ConfigEntry<float> healthMult;
		private static ConfigEntry<bool> blockBarrier;
		private static ConfigEntry<bool> logHealth;
		private static ConfigEntry<float> armorCooldown;
		private static ConfigEntry<float> phase4HealthMult;
		private static ConfigEntry<bool> pizzaInstakill;
		private static ConfigEntry<float> itemReturnInterval;
		private static ConfigEntry<string> p4PatternConfig;
		private static ConfigEntry<bool> p4SlamSelfDamage;
		private static ConfigEntry<float> p4Cooldown;

		// Phase 4: a fixed sequence of his attacks, repeated. The skill gate keeps other attacks from starting, a needle burst ends when he
		// runs out of shards or stops firing, and a tick starts the slam or the pizza when it's their turn.
		private enum P4Step { Shards, Slam, Pizza }
		private static P4Step[] p4Steps = new P4Step[0];
		internal class P4Pattern : MonoBehaviour {
			public int index;
			public int shardsThisBurst;
			public float lastShardTime;
			public float readyAt;
			/// <summary>
			/// Starts far in the past so that the first forced attack isn't held back by the 2 s
			/// spacing.
			/// </summary>
			public float forcedAt = -100f;
			public bool wasBusy;
		}
		private static BodyIndex hurtBodyIndex = BodyIndex.None;
		private static bool IsHurtMithrix(CharacterBody b) {
			if (hurtBodyIndex == BodyIndex.None) {
				hurtBodyIndex = BodyCatalog.FindBodyIndex("BrotherHurtBody");
			}
			return b && b.bodyIndex == hurtBodyIndex && hurtBodyIndex != BodyIndex.None && (!b.teamComponent || b.teamComponent.teamIndex != TeamIndex.Player);
		}

		private static void ParsePattern() {
			var steps = new List<P4Step>();
			// Commas and spaces both separate steps. A missing value splits to nothing, which
			// leaves the vanilla AI in place.
			foreach (var token in (p4PatternConfig.Value ?? string.Empty).Split(new[] {',', ' '}, StringSplitOptions.RemoveEmptyEntries)) {
				switch (token.Trim().ToLowerInvariant()) {
					case "shards": case "needles": case "burst": steps.Add(P4Step.Shards); break;
					case "slam": case "orbs": steps.Add(P4Step.Slam); break;
					case "pizza": case "ult": steps.Add(P4Step.Pizza); break;
					// Unknown words are skipped with a warning. The rest of the pattern still
					// applies.
					default: MithrixRunTweaksPlugin.Log.LogWarning("Phase 4 pattern: unknown attack '" + token + "' (use shards, slam or pizza)."); break;
				}
			}
			p4Steps = steps.ToArray();
			if (p4Steps.Length > 0) {
				MithrixRunTweaksPlugin.Log.LogInfo("Mithrix phase 4 pattern: " + string.Join(", ", p4Steps.Select(x => x.ToString().ToLowerInvariant()).ToArray()) + " (repeating).");
			}
		}

		// Only the current step may start: his primary (the needles) only during a needle burst and not in the cool-down before its first shard,
		// his secondary never, his utility and special not during the cool-down.
		private static bool SkillGatePrefix(GenericSkill __instance, ref bool __result) {
			try {
				if (p4Steps.Length == 0 || !NetworkServer.active) {
					return true;
				}
				var c = __instance.characterBody;
				if (!IsHurtMithrix(c) || !c.skillLocator) {
					return true;
				}
				var p = c.GetComponent<P4Pattern>();
				if (!p) {
					return true;
				}
				var gateTime = Time.fixedTime < p.readyAt;
				if (__instance == c.skillLocator.primary) {
					// Once a burst has fired its first shard, the cool-down no longer blocks the
					// shards that follow.
					if (p4Steps[p.index] != P4Step.Shards || (gateTime && p.shardsThisBurst == 0)) {
						__result = false;
						return false;
					}
				} else if (__instance == c.skillLocator.secondary) {
					__result = false;
					return false;
				} else if (gateTime && (__instance == c.skillLocator.utility || __instance == c.skillLocator.special)) {
					__result = false;
					return false;
				}
			} catch {
			}
			return true;
		}

		// Runs on every state change: counts the shards of a needle burst and moves the pattern on when the slam starts or the pizza ends.
		private static void P4StateEntered(EntityState newState) {
			if (p4Steps.Length == 0 || !NetworkServer.active) {
				return;
			}
			var c = newState.characterBody;
			if (!IsHurtMithrix(c)) {
				return;
			}
			var p = c.GetComponent<P4Pattern>();
			if (!p) {
				return;
			}
			var step = p4Steps[p.index];
			if (newState is FireLunarShards) {
				if (step == P4Step.Shards) {
					p.shardsThisBurst++;
					p.lastShardTime = Time.fixedTime;
				}
			} else if (newState is FistSlam) {
				// The slam moves the pattern on as soon as it starts. The pizza moves it on only
				// when its exit state is entered.
				if (step == P4Step.Slam) {
					Advance(p);
				}
			} else if (newState is UltExitState && step == P4Step.Pizza) {
				Advance(p);
			}
		}

		// Per tick: starts the cool-down when he goes idle after an attack, ends a needle burst when he is out of shards or has stopped firing,
		// and starts the slam or the pizza when it's their turn and he is idle and ready.
		private static void P4PatternTick() {
			if (p4Steps.Length == 0 || !NetworkServer.active) {
				return;
			}
			try {
				var bodies = CharacterBody.readOnlyInstancesList;
				for (var i = bodies.Count - 1; i >= 0; i--) {
					var b = bodies[i];
					if (!IsHurtMithrix(b) || !b.healthComponent || !b.healthComponent.alive || !b.skillLocator) {
						continue;
					}
					// Added on the first tick he is found. Until then the skill gate and the state
					// hook do nothing for him.
					var p = b.GetComponent<P4Pattern>() ?? b.gameObject.AddComponent<P4Pattern>();
					var step = p4Steps[p.index];
					var body = EntityStateMachine.FindByCustomName(b.gameObject, "Body");
					var weapon = EntityStateMachine.FindByCustomName(b.gameObject, "Weapon");
					// A missing Weapon machine counts as idle.
					var idle = body && body.IsInMainState() && (!weapon || weapon.IsInMainState());
					if (!idle) {
						// Between shards of a burst in progress he isn't marked busy, so the
						// cool-down isn't restarted after every shard. Advance sets it once the
						// burst ends.
						if (step != P4Step.Shards || p.shardsThisBurst <= 0) {
							p.wasBusy = true;
						}
					} else if (p.wasBusy) {
						// The cool-down counts from the end of the attack.
						p.wasBusy = false;
						// Max keeps a later readyAt already set by Advance from being cut short.
						p.readyAt = Mathf.Max(p.readyAt, Time.fixedTime + Mathf.Max(0f, p4Cooldown.Value));
					}
					if (step == P4Step.Shards) {
						var primary = b.skillLocator.primary;
						// The burst ends when his primary has no stock left, or when 2.5 s pass
						// without a new shard.
						if (p.shardsThisBurst > 0 && ((primary && primary.stock <= 0) || Time.fixedTime - p.lastShardTime > 2.5f)) {
							Advance(p);
						}
					} else if (Time.fixedTime - p.forcedAt >= 2f) {
						if (idle && !p.wasBusy && Time.fixedTime >= p.readyAt) {
							p.forcedAt = Time.fixedTime;
							if (step == P4Step.Slam) {
								body.SetNextState(new FistSlam());
							} else {
								body.SetNextState(new UltEnterState());
							}
						}
					}
				}
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogWarning("Phase 4 pattern: " + e.Message);
			}
		}

		// Vanilla, the orb slam costs him 8% of his current health unless the run's Karma meets the slam's requirement; -1 always spares him.
		private static int? vanillaSlamKarma;
		private static void FistSlamEnterPrefix() {
			if (!p4SlamSelfDamage.Value) {
				// This static applies to every FistSlam. It is set before the original OnEnter
				// runs, and the slam's own requirement is kept for when the setting is turned on.
				vanillaSlamKarma = vanillaSlamKarma ?? FistSlam.requiredKarmaForNoSelfDamage;
				FistSlam.requiredKarmaForNoSelfDamage = -1;
			} else if (vanillaSlamKarma.HasValue) {
				FistSlam.requiredKarmaForNoSelfDamage = vanillaSlamKarma.Value;
			}
		}

		private static void Advance(P4Pattern p) {
			if (p4Steps[p.index] == P4Step.Shards) {
				p.readyAt = Time.fixedTime + Mathf.Max(0f, p4Cooldown.Value); // The cool-down counts after the needle burst too.
			}
			// The pattern wraps back to its first step after the last one.
			p.index = (p.index + 1) % p4Steps.Length;
			p.shardsThisBurst = 0;
			p.forcedAt = -100f;
		}

		// Phase 4 item return: every few seconds the next player in line gets back one item Mithrix has taken (one item at a time, in order).
		internal class ItemReturnTimer : MonoBehaviour {
			public float next;
		}
		private static void Phase4Tick() {
			if (!NetworkServer.active || itemReturnInterval == null || itemReturnInterval.Value <= 0f) {
				return;
			}
			try {
				var bodies = CharacterBody.readOnlyInstancesList;
				for (var i = bodies.Count - 1; i >= 0; i--) {
					var b = bodies[i];
					if (!IsMithrix(b) || !b.healthComponent || !b.healthComponent.alive) {
						continue;
					}
					var r = b.GetComponent<ReturnStolenItemsOnGettingHit>();
					// The timer only runs once stealing has set up the return order with at least
					// one entry.
					if (!r || !r.damageTrackingInitialized || !r.itemStealController || r.returnOrder == null || r.returnOrder.Count == 0) {
						continue;
					}
					var t = b.GetComponent<ItemReturnTimer>();
					// The first sighting only starts the clock, so the first item comes back a
					// full interval later (120 s by default).
					if (!t) {
						t = b.gameObject.AddComponent<ItemReturnTimer>();
						t.next = Time.fixedTime + itemReturnInterval.Value;
					} else if (Time.fixedTime >= t.next) {
						// The clock restarts even when nobody has anything left to reclaim.
						t.next = Time.fixedTime + itemReturnInterval.Value;
						GiveOneBack(r);
					}
				}
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogWarning("Phase 4 item return: " + e.Message);
			}
		}

		private static void GiveOneBack(ReturnStolenItemsOnGettingHit r) {
			var n = r.returnOrder.Count;
			for (var j = 0; j < n; j++) {
				// Players take turns starting from nextReturnIndex, and players with nothing to
				// reclaim are skipped. Example: 3 players, next 2, player 2 has nothing, so player
				// 0 gets an item and next becomes 1.
				var idx = (r.nextReturnIndex + j) % n;
				var inv = r.returnOrder[idx];
				if (inv && r.itemStealController.ReclaimItemForInventory(inv, int.MaxValue)) {
					r.nextReturnIndex = (idx + 1) % n;
					var owner = inv.GetComponent<CharacterMaster>();
					MithrixRunTweaksPlugin.Log.LogInfo("Phase 4: Mithrix gives an item back" + (owner && owner.playerCharacterMasterController && owner.playerCharacterMasterController.networkUser ? " to " + owner.playerCharacterMasterController.networkUser.userName : "") + " (timer).");
					break;
				}
			}
		}

		// Watches a HealthComponent property setter, if the property has one.
		private static void TryPatchSetter(Harmony h, string property, string prefix) {
			try {
				var setter = AccessTools.PropertySetter(typeof(HealthComponent), property);
				if (setter != null) {
					h.Patch(setter, prefix: new HarmonyMethod(typeof(MithrixDefenses), prefix));
				}
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogWarning("Couldn't watch " + property + ": " + e.Message);
			}
		}

		// Logs once per phase per thing, up to 40 notes per run.
		private static void Note(string key, string message) {
			// The phase is part of the key, so each kind of note can appear once per phase. The
			// 40-entry limit is shared with the setter traces.
			if (logHealth.Value && loggedSources.Count < 40 && loggedSources.Add(key + "|tick|" + mithrixPhase)) {
				MithrixRunTweaksPlugin.Log.LogInfo(message);
			}
		}

		private static void HealthTick() {
			if (!NetworkServer.active) {
				return;
			}
			try {
				var log = logHealth.Value && Time.fixedTime >= nextHealthLog;
				var bodies = CharacterBody.readOnlyInstancesList;
				for (var i = bodies.Count - 1; i >= 0; i--) {
					var b = bodies[i];
					if (!IsMithrix(b)) {
						continue;
					}
					var h = b.healthComponent;
					if (!h || !h.alive) {
						continue;
					}
					// Every Mithrix alive on this tick is logged, then the next log is set 10 s
					// ahead.
					if (log) {
						nextHealthLog = Time.fixedTime + 10f;
						MithrixRunTweaksPlugin.Log.LogInfo("Mithrix health: " + Describe(b));
					}
					if (blockBarrier.Value && h.barrier > 0f) {
						Note("barrier", "Mithrix health: took away " + h.barrier.ToString("0") + " barrier. " + Describe(b));
						h.Networkbarrier = 0f; // Safety net for barrier that got in without AddBarrier, which is blocked in AddBarrierPrefix.
					}
					// 1 HP of slack so rounding doesn't cause a reset on every tick.
					if (h.health > h.fullHealth + 1f) {
						Note("overhealth", "Mithrix health: health " + h.health.ToString("0") + " was over max " + h.fullHealth.ToString("0") + "; set back to max. " + Describe(b));
						h.Networkhealth = h.fullHealth;
					}
				}
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogWarning("Mithrix health check: " + e.Message);
			}
		}

		private static float nextHealthLog;
		private static readonly HashSet<string> loggedSources = new HashSet<string>();
		private static void BarrierSetterPrefix(HealthComponent __instance, float value) {
			// Only an increase of more than 0.5 counts as suspicious.
			WatchSetter(__instance, "barrier", value, __instance && value > __instance.barrier + 0.5f && blockBarrier.Value);
		}

		private static void HealthSetterPrefix(HealthComponent __instance, float value) {
			WatchSetter(__instance, "health", value, __instance && __instance.body && value > __instance.fullHealth + 1f);
		}

		// Logs the first suspicious write of a value in each caller chain, up to 40 per run.
		private static void WatchSetter(HealthComponent hc, string what, float value, bool suspicious) {
			try {
				if (!suspicious || logHealth == null || !logHealth.Value || !IsMithrix(hc.body) || loggedSources.Count >= 40) {
					return;
				}
				// Skips this method and the setter prefix that called it. Cut to 1500 characters
				// so the dedupe keys stay a bounded size.
				var trace = new System.Diagnostics.StackTrace(2, false).ToString();
				if (trace.Length > 1500) {
					trace = trace.Substring(0, 1500);
				}
				if (loggedSources.Add(what + "|" + trace)) {
					MithrixRunTweaksPlugin.Log.LogInfo("Mithrix health: " + what + " set to " + value.ToString("0") + " by:\n" + trace);
				}
			} catch {
			}
		}

		private static string Describe(CharacterBody b) {
			var sb = new StringBuilder();
			try {
				var h = b.healthComponent;
				sb.Append(BodyCatalog.GetBodyName(b.bodyIndex)).Append(" (phase ").Append(mithrixPhase).Append(", level ").Append(b.level.ToString("0"))
					.Append("): health ").Append(h.health.ToString("0")).Append("/").Append(h.fullHealth.ToString("0"))
					.Append(", shield ").Append(h.shield.ToString("0")).Append("/").Append(h.fullShield.ToString("0"))
					.Append(", barrier ").Append(h.barrier.ToString("0"))
					.Append(", boss bar ").Append(h.combinedHealth.ToString("0")).Append("/").Append(h.fullCombinedHealth.ToString("0"))
					.Append(", armor ").Append(b.armor.ToString("0")).Append(" + adaptive ").Append(h.adaptiveArmorValue.ToString("0"));
				var list = new List<string>();
				var count = BuffCatalog.buffCount;
				for (BuffIndex buff = (BuffIndex)0; buff < (BuffIndex)count; buff++) {
					var n = b.GetBuffCount(buff);
					if (n > 0) {
						var def = BuffCatalog.GetBuffDef(buff);
						list.Add((def ? def.name : buff.ToString()) + (n > 1 ? " x" + n : ""));
					}
				}
				sb.Append(" | buffs: ").Append(list.Count > 0 ? string.Join(", ", list) : "none");
				list.Clear();
				if (b.inventory) {
					foreach (var index in b.inventory.itemAcquisitionOrder) {
						var n = b.inventory.GetItemCountEffective(index);
						var def = ItemCatalog.GetItemDef(index);
						list.Add((def ? def.name : index.ToString()) + " x" + n);
					}
				}
				sb.Append(" | items: ").Append(list.Count > 0 ? string.Join(", ", list) : "none");
			} catch (Exception e) {
				sb.Append(" (").Append(e.Message).Append(")");
			}
			return sb.ToString();
		}

		private struct ArmorHit {
			public bool tracked;
			public bool addedNonLethal;
			public float preHealth;
			public float preShield;
			public float preBarrier;
			public float allowed;
			public float duration;
		}

		private struct CapHit {
			public float hp;
			public float adaptive;
		}

		private static class ArmorPatch {
			/// <summary>
			/// Separate patch classes give the armor and the cap each their own __state for the
			/// same TakeDamage call.
			/// </summary>
			private static void Prefix(HealthComponent __instance, DamageInfo damageInfo, out ArmorHit __state) => ArmorPrefix(__instance, damageInfo, out __state);
			private static void Postfix(HealthComponent __instance, DamageInfo damageInfo, ArmorHit __state) => ArmorPostfix(__instance, damageInfo, __state);
		}

		private static class CapPatch {
			private static void Prefix(HealthComponent __instance, DamageInfo damageInfo, out CapHit __state) => CapPrefix(__instance, damageInfo, out __state);
			private static void Postfix(HealthComponent __instance, CapHit __state) => CapPostfix(__instance, __state);
		}

		private static void ArmorPrefix(HealthComponent __instance, DamageInfo damageInfo, out ArmorHit __state) {
			__state = default;
			try {
				if (!NetworkServer.active || damageInfo == null || !__instance || !__instance.alive) {
					return;
				}
				var body = __instance.body;
				if (!IsMithrix(body)) {
					return;
				}
				var rule = RuleFor(body);
				// Nothing is counted while the buff is active, so damage taken during the super
				// armor never counts towards the next one.
				if (rule == null || !rule.enabled.Value || !armorBuff || !KarmaAllows() || body.HasBuff(armorBuff)) {
					return;
				}
				var t = body.GetComponent<ArmorTracker>() ?? body.gameObject.AddComponent<ArmorTracker>();
				if (Time.time < t.readyAt) {
					return; // Damage taken during the cool-down isn't held for the next one
				}
				var phase = Phase(body);
				// The tracker starts at phase -1, so the first hit always resets it. A phase
				// change clears any damage left over from the previous phase.
				if (phase != t.phase) {
					t.phase = phase;
					t.damageAccumulated = 0f;
				}
				// Max(1, …) keeps the threshold above zero when full health reads 0. Example: 20%
				// of 10000 = 2000.
				var threshold = rule.Threshold * Mathf.Max(1f, __instance.fullCombinedHealth);
				__state.tracked = true;
				__state.allowed = Mathf.Max(0f, threshold - t.damageAccumulated);
				// Kept at 0.05 s or more, so a zero duration still gives a short buff.
				__state.duration = Mathf.Max(0.05f, rule.duration.Value);
				__state.preHealth = __instance.health;
				__state.preShield = __instance.shield;
				__state.preBarrier = __instance.barrier;
				// A hit that would use up the rest of the threshold gets NonLethal for this call
				// only, so it can leave him at low health but can't kill him before the super
				// armor starts. Example: threshold 2000, 1500 already counted, allowed 500, and he
				// has 300 HP left: the hit can't kill him. If he has more than 500 across health,
				// shield and barrier, a hit of that size can't kill him anyway, so the flag isn't
				// added.
				if (__state.allowed < __state.preHealth + __state.preShield + __state.preBarrier && (damageInfo.damageType.damageType & DamageType.NonLethal) == 0) {
					// A hit that reaches the threshold can't kill him: the super armor starts instead
					damageInfo.damageType.damageType |= DamageType.NonLethal;
					__state.addedNonLethal = true;
				}
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogError(e);
			}
		}

		private static void ArmorPostfix(HealthComponent __instance, DamageInfo damageInfo, ArmorHit __state) {
			if (!__state.tracked) {
				return;
			}
			try {
				if (__state.addedNonLethal) {
					// Only a flag this prefix added is removed, so the shared DamageInfo leaves
					// this call as it came in. A NonLethal flag the hit already had stays.
					damageInfo.damageType.damageType &= ~DamageType.NonLethal;
				}
				if (!__instance) {
					return;
				}
				var body = __instance.body;
				var t = !body ? null : body.GetComponent<ArmorTracker>();
				if (!t) {
					return;
				}
				var taken = Mathf.Max(0f, __state.preHealth - __instance.health);
				var shieldLost = Mathf.Max(0f, __state.preShield - __instance.shield);
				var barrierLost = Mathf.Max(0f, __state.preBarrier - __instance.barrier);
				var total = taken + shieldLost + barrierLost;
				if (total <= 0f) {
					return;
				}
				// A hit that exactly reaches the allowed amount starts the super armor. Anything
				// smaller only adds to the running total.
				if (total < __state.allowed) {
					t.damageAccumulated += total;
					return;
				}
				// Damage past the threshold is given back: health first, then shield, then barrier.
				var excess = total - __state.allowed;
				if (__instance.alive && excess > 0f) {
					var back = Mathf.Min(excess, taken);
					excess -= back;
					var backShield = Mathf.Min(excess, shieldLost);
					excess -= backShield;
					var backBarrier = Mathf.Min(excess, barrierLost);
					if (back > 0f) {
						__instance.Networkhealth = __instance.health + back;
					}
					if (backShield > 0f) {
						__instance.Networkshield = __instance.shield + backShield;
					}
					if (backBarrier > 0f) {
						__instance.Networkbarrier = __instance.barrier + backBarrier;
					}
				}
				t.damageAccumulated = 0f;
				// The next threshold can't start until the buff and the cool-down have both run
				// out. With the defaults that is 1 + 5 = 6 seconds, and the prefix skips every hit
				// until then.
				t.readyAt = Time.time + __state.duration + Mathf.Max(0f, armorCooldown.Value);
				if (__instance.alive && body) {
					body.AddTimedBuff(armorBuff, __state.duration);
					if (applicationEffect) {
						EffectManager.SpawnEffect(applicationEffect, new EffectData {
							origin = body.corePosition,
							rootObject = body.gameObject,
							scale = body.radius,
						}, true);
					}
				}
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogError(e);
			}
		}

		// Soft cap on single-hit damage: anything above CapPercent of Mithrix's max HP (full combined health), after armor, is counted at
		// ExcessMultiplier. Its prefix runs before the armor's; it also remembers the real HP totals for the adaptive armor boost.
		private static ConfigEntry<bool> softCap;
		private static ConfigEntry<float> capPercent;
		private static ConfigEntry<float> excessMult;
		private static void CapPrefix(HealthComponent __instance, DamageInfo damageInfo, out CapHit __state) {
			// hp -1 tells the postfix that this hit wasn't on a Mithrix, so the postfix does
			// nothing for it.
			__state = new CapHit { hp = -1f, adaptive = 0f };
			try {
				if (!NetworkServer.active || damageInfo == null || damageInfo.rejected || !__instance || !__instance.alive) {
					return;
				}
				var body = __instance.body;
				if (!IsMithrix(body)) {
					return;
				}
				// Read before any other prefix changes the hit, so the postfix measures the hit's
				// full loss across health, shield and barrier.
				__state.hp = __instance.health + __instance.shield + __instance.barrier;
				__state.adaptive = __instance.adaptiveArmorValue;
				if (!softCap.Value || damageInfo.damage <= 0f) {
					return;
				}
				var mitigation = 1f;
				if ((damageInfo.damageType.damageType & DamageType.BypassArmor) == 0) {
					var armor = body.armor + __instance.adaptiveArmorValue;
					// This is the game's armor curve. Armor 100 gives 0.5 and armor -100 gives
					// 1.5. Negative armor raises damage, so the result is always above zero.
					mitigation = armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
				}
				var effective = damageInfo.damage * mitigation;
				var cap = __instance.fullCombinedHealth * Mathf.Max(0f, capPercent.Value) / 100f;
				if (cap > 0f && effective > cap && mitigation > 0f) {
					// The cap works on damage after armor, then divides by the mitigation again so
					// that the game's own armor step brings it back to the capped value. Example:
					// full health 10000 and cap 5% gives 500. Damage 2000 at armor 100 is 1000
					// effective, and with a multiplier of 0.5 that becomes 500 + 500 × 0.5 = 750.
					// Damage is set to 1500, which armor halves to 750.
					damageInfo.damage = (cap + (effective - cap) * Mathf.Clamp01(excessMult.Value)) / mitigation;
				}
			} catch {
			}
		}

		private static void CapPostfix(HealthComponent __instance, CapHit __state) {
			if (__state.hp < 0f || !__instance) {
				return;
			}
			try {
				var body = __instance.body;
				if (!adaptiveEnabled.Value || !body || !body.inventory || !RoR2Content.Items.AdaptiveArmor || __instance.fullCombinedHealth <= 0f) {
					return;
				}
				var count = body.inventory.GetItemCountEffective(RoR2Content.Items.AdaptiveArmor);
				if (count > 0) {
					var lost = __state.hp - (__instance.health + __instance.shield + __instance.barrier);
					var armor = __instance.adaptiveArmorValue;
					if (lost > 0f) {
						// Each stack adds 30 armor per 1% of full combined health lost, counted
						// from the armor he had before the hit. Example: 2 stacks and a loss of
						// 100 out of 10000 (1%) gives +60. The Max keeps any higher value the game
						// itself already set.
						armor = Mathf.Max(armor, __state.adaptive + lost / __instance.fullCombinedHealth * 100f * 30f * count);
					}
					if (armor != __instance.adaptiveArmorValue) {
						__instance.adaptiveArmorValue = armor;
					}
				}
			} catch {
			}
		}

		// Every new Mithrix body gets the configured adaptive armor stacks; the first health log follows a second later.
		private static void OnBodyStart(CharacterBody b) {
			if (!NetworkServer.active || !IsMithrix(b) || !b.inventory) {
				return;
			}
			// The first health log comes one second after he spawns.
			nextHealthLog = Time.fixedTime + 1f;
			try {
				if (adaptiveEnabled.Value && RoR2Content.Items.AdaptiveArmor) {
					// Only tops up to the configured count and never removes extra stacks.
					// Example: want 2, have 0, so 2 are given.
					var have = b.inventory.GetItemCountPermanent(RoR2Content.Items.AdaptiveArmor);
					var want = Mathf.Max(0, adaptiveStacks.Value);
					if (have < want) {
						b.inventory.GiveItemPermanent(RoR2Content.Items.AdaptiveArmor, want - have);
					}
					MithrixRunTweaksPlugin.Log.LogInfo("Adaptive armor on " + BodyCatalog.GetBodyName(b.bodyIndex) + ": " + Mathf.Max(have, want) + " stacks, no cap.");
				}
			} catch (Exception e) {
				MithrixRunTweaksPlugin.Log.LogWarning("Adaptive armor setup: " + e.Message);
			}
		}
	}
}
