// Stand-in for the game (RoR2): bodies, masters, health and damage, teams, inventories and players.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex { None = -1, Neutral, Player, Monster, Lunar, Void }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        NonLethal = 1u << 0,
        BypassArmor = 1u << 1,
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
    }

    public class DamageInfo
    {
        public float damage;
        public GameObject attacker;
        public GameObject inflictor;
        public DamageTypeCombo damageType;
        public bool rejected;
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Monster;
    }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static IReadOnlyList<CharacterBody> readOnlyInstancesList => instances;
        public static event Action<CharacterBody> onBodyStartGlobal;

        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseDamage = 12f, levelDamage = 2.4f, baseArmor;
        public float level = 1f, radius = 1f;
        public float maxHealth, maxShield, damage, armor;
        public CharacterMaster master;
        public HealthComponent healthComponent;
        public TeamComponent teamComponent;
        public SkillLocator skillLocator;
        private readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();
        private readonly List<(BuffIndex buff, float end)> timedBuffs = new List<(BuffIndex, float)>();

        public Inventory inventory => master ? master.inventory : null;
        public Vector3 corePosition => transform.position;

        private void Awake()
        {
            healthComponent = GetComponent<HealthComponent>();
            teamComponent = GetComponent<TeamComponent>();
            skillLocator = GetComponent<SkillLocator>();
            instances.Add(this);
        }

        private void Start()
        {
            RecalculateStats();
            if (healthComponent) healthComponent.Networkhealth = healthComponent.fullHealth;
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnDestroy() => instances.Remove(this);

        private void FixedUpdate()
        {
            foreach (var t in timedBuffs.Where(t => t.end <= Time.fixedTime).ToList())
            {
                timedBuffs.Remove(t);
                RemoveBuff(t.buff);
            }
        }

        /// <summary>Stats come from the base values each time, so nothing a buff changes compounds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RecalculateStats()
        {
            // Only the level feeds the stats here: items and buffs change nothing, and armor is
            // always baseArmor, unlike the game, whose RecalculateStats applies them all.
            maxHealth = baseMaxHealth + levelMaxHealth * (level - 1f);
            damage = baseDamage + levelDamage * (level - 1f);
            armor = baseArmor;
        }

        public int GetBuffCount(BuffIndex buff) => buffs.TryGetValue(buff, out int n) ? n : 0;
        public int GetBuffCount(BuffDef def) => def ? GetBuffCount(def.buffIndex) : 0;
        public bool HasBuff(BuffDef def) => GetBuffCount(def) > 0;

        public void AddBuff(BuffDef def)
        {
            if (!def || def.buffIndex == BuffIndex.None || (!def.canStack && HasBuff(def))) return;
            buffs[def.buffIndex] = GetBuffCount(def) + 1;
            RecalculateStats();
        }

        public void RemoveBuff(BuffDef def)
        {
            if (def) RemoveBuff(def.buffIndex);
        }

        private void RemoveBuff(BuffIndex buff)
        {
            int n = GetBuffCount(buff);
            if (n <= 0) return;
            if (n == 1) buffs.Remove(buff);
            else buffs[buff] = n - 1;
            RecalculateStats();
        }

        /// <summary>A buff that doesn't stack gets its timer renewed instead of a second stack.</summary>
        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def || def.buffIndex == BuffIndex.None) return;
            float end = Time.fixedTime + duration;
            int i = timedBuffs.FindIndex(t => t.buff == def.buffIndex);
            if (!def.canStack && i >= 0)
            {
                timedBuffs[i] = (def.buffIndex, Math.Max(end, timedBuffs[i].end));
                return;
            }
            timedBuffs.Add((def.buffIndex, end));
            AddBuff(def);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public CharacterBody body;
        public float health, shield, barrier, adaptiveArmorValue;

        public float Networkhealth { get => health; [MethodImpl(MethodImplOptions.NoInlining)] set => health = value; }
        public float Networkshield { get => shield; [MethodImpl(MethodImplOptions.NoInlining)] set => shield = value; }
        public float Networkbarrier { get => barrier; [MethodImpl(MethodImplOptions.NoInlining)] set => barrier = value; }

        public float fullHealth => body.maxHealth;
        public float fullShield => body.maxShield;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;
        public bool alive => health > 0f;

        private void Awake() => body = GetComponent<CharacterBody>();

        /// <summary>
        /// Armor scales the damage, the armor buff halves it; then barrier, shield and health take it
        /// in that order. Mithrix's vanilla super armor hears of every hit that got through.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo.rejected || !alive || body.HasBuff(RoR2Content.Buffs.HiddenInvincibility)) return;
            float damage = damageInfo.damage;
            DamageType type = damageInfo.damageType.damageType;
            if ((type & DamageType.BypassArmor) == 0)
            {
                float a = body.armor + adaptiveArmorValue;
                damage *= a >= 0f ? 100f / (100f + a) : 2f - 100f / (100f - a);
            }
            if (body.HasBuff(DLC4Content.Buffs.DamageReduction)) damage *= 0.5f;
            float fromBarrier = Math.Min(Math.Max(damage, 0f), barrier);
            if (fromBarrier > 0f) Networkbarrier = barrier - fromBarrier;
            damage -= fromBarrier;
            float fromShield = Math.Min(Math.Max(damage, 0f), shield);
            if (fromShield > 0f) Networkshield = shield - fromShield;
            damage -= fromShield;
            if (damage > 0f)
            {
                float left = health - damage;
                if ((type & DamageType.NonLethal) != 0) left = Math.Max(left, Math.Min(health, 1f));
                Networkhealth = Math.Max(0f, left);
            }
            GetComponent<BrotherSuperArmorController>()?.OnDamageDealtServer(damageInfo);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddBarrier(float value)
        {
            if (alive) Networkbarrier = Math.Min(barrier + value, fullCombinedHealth);
        }

        /// <summary>Kills through everything.</summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            // The overrides and the damage type are ignored in this stub: no hit is dealt, so
            // nothing is told of the death, while the game kills through TakeDamage with the
            // killer it is given.
            Networkbarrier = 0f;
            Networkshield = 0f;
            Networkhealth = 0f;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Monster;
        private CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public CharacterBody GetBody() => body;

        /// <summary>A new master with an inventory on the team, and its body from the prefab.</summary>
        public static CharacterMaster Spawn(GameObject bodyPrefab, TeamIndex team, Vector3 position)
        {
            var go = new GameObject(bodyPrefab.name.Replace("Body", "Master"));
            go.AddComponent<Inventory>();
            var master = go.AddComponent<CharacterMaster>();
            master.teamIndex = team;
            master.body = Instantiate(bodyPrefab, position, Quaternion.identity).GetComponent<CharacterBody>();
            master.body.master = master;
            if (master.body.teamComponent) master.body.teamComponent.teamIndex = team;
            return master;
        }

        /// <summary>Boss scaling is not part of the stand-in game.</summary>
        public void ScaleDifficultyAsBoss(float healthScale, float damageScale, bool isBoss) { }
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> items = new Dictionary<ItemIndex, int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;

        public int GetItemCountPermanent(ItemDef def) => def ? GetItemCountEffective(def.itemIndex) : 0;
        public int GetItemCountEffective(ItemDef def) => GetItemCountPermanent(def);
        public int GetItemCountEffective(ItemIndex index) => items.TryGetValue(index, out int n) ? n : 0;

        public void GiveItemPermanent(ItemDef def, int count = 1)
        {
            if (!def || count <= 0) return;
            if (GetItemCountEffective(def.itemIndex) == 0) itemAcquisitionOrder.Add(def.itemIndex);
            items[def.itemIndex] = GetItemCountEffective(def.itemIndex) + count;
        }

        public void RemoveItemPermanent(ItemIndex index, int count = 1)
        {
            int left = GetItemCountEffective(index) - count;
            if (left > 0) items[index] = left;
            else
            {
                items.Remove(index);
                itemAcquisitionOrder.Remove(index);
            }
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public NetworkUser networkUser;
    }

    public class NetworkUser : MonoBehaviour
    {
        public CharacterMaster master;
        public string userName;
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
        public CharacterBody cachedBody => currentNetworkUser && currentNetworkUser.master ? currentNetworkUser.master.GetBody() : null;
    }

    public static class LocalUserManager
    {
        public static readonly List<LocalUser> readOnlyLocalUsersList = new List<LocalUser>();
    }

    public class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance;
        public bool karmaEnabled;
        public int karma;

        private void Awake() => instance = this;
        public bool IsKarmaEnabled() => karmaEnabled;
        public int GetEffectiveKarma() => karmaEnabled ? karma : 0;
    }

    /// <summary>Mithrix's own super armor: with the run's Karma at requiredKarma or more, every tenth of his health lost gives him the buff for a second.</summary>
    public class BrotherSuperArmorController : MonoBehaviour
    {
        public BuffDef buffToApply;
        public int requiredKarma = 1;
        public GameObject applicationEffectPrefab;
        public CharacterBody body;
        private float damageTaken;

        private void Awake() => body = GetComponent<CharacterBody>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDamageDealtServer(DamageInfo damageInfo)
        {
            KarmaManager km = KarmaManager.instance;
            if (!body || !buffToApply || body.HasBuff(buffToApply) || (km ? km.GetEffectiveKarma() : 0) < requiredKarma) return;
            damageTaken += damageInfo.damage;
            if (damageTaken < 0.1f * body.healthComponent.fullCombinedHealth) return;
            damageTaken = 0f;
            body.AddTimedBuff(buffToApply, 1f);
            if (applicationEffectPrefab) EffectManager.SpawnEffect(applicationEffectPrefab, new EffectData { origin = body.corePosition, rootObject = gameObject }, true);
        }
    }

    public class EffectComponent : MonoBehaviour
    {
        public string soundName;
    }

    public class EffectData
    {
        public Vector3 origin;
        public GameObject rootObject;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // transmit, scale and rootObject are ignored here: the effect is only instantiated at
            // origin and its sound is posted, with nothing sent over the network as the game does.
            GameObject effect = UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, Quaternion.identity);
            EffectComponent ec = effect.GetComponent<EffectComponent>();
            if (ec && !string.IsNullOrEmpty(ec.soundName)) Util.PlaySound(ec.soundName, effect);
        }
    }

    public static class Util
    {
        public static uint PlaySound(string soundString, GameObject gameObject) => AkSoundEngine.PostEvent(soundString, gameObject);
    }
}
