// Stand-in for the game (RoR2, RoR2.Artifacts): runs and stages, the director and spawn cards, encounters, the teleporter, elites and item stealing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    /// <summary>The xoroshiro128+ generator, seeded through splitmix64.</summary>
    public class Xoroshiro128Plus
    {
        private ulong s0, s1;

        public Xoroshiro128Plus(ulong seed)
        {
            s0 = SplitMix(ref seed);
            s1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong a = s0, b = s1, result = a + b;
                b ^= a;
                s0 = (a << 24 | a >> 40) ^ b ^ (b << 16);
                s1 = b << 37 | b >> 27;
                return result;
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1 << 24);
        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;
    }

    public class Run : MonoBehaviour
    {
        public static Run instance;
        public ulong seed = 1;
        public Xoroshiro128Plus stageRng;

        private void Awake()
        {
            instance = this;
            stageRng = new Xoroshiro128Plus(seed);
        }
    }

    public class Stage : MonoBehaviour
    {
        public static event Action<Stage> onStageStartGlobal;
        private void Start() => onStageStartGlobal?.Invoke(this);
    }

    public class DirectorPlacementRule
    {
        public enum PlacementMode { Direct, Approximate, NearestNode }

        public PlacementMode placementMode;
        public Transform spawnOnTarget;
        public Vector3 position;
        public float minDistance, maxDistance;
    }

    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public bool ignoreTeamMemberLimit;
        public TeamIndex? teamIndexOverride;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public struct SpawnResult
        {
            public GameObject spawnedInstance;
        }

        public GameObject prefab;

        internal virtual GameObject DoSpawn(Vector3 position, DirectorSpawnRequest request) => Instantiate(prefab, position, Quaternion.identity);
    }

    /// <summary>Its prefab is a body; a spawn makes a master for it on the request's team.</summary>
    public class CharacterSpawnCard : SpawnCard
    {
        internal override GameObject DoSpawn(Vector3 position, DirectorSpawnRequest request)
        {
            return CharacterMaster.Spawn(prefab, request.teamIndexOverride ?? TeamIndex.Monster, position).gameObject;
        }
    }

    public class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance;

        private void Awake() => instance = this;

        /// <summary>Places the card by the rule; Direct and Approximate need a target. Returns the spawned object, or null.</summary>
        public GameObject TrySpawnObject(DirectorSpawnRequest request)
        {
            DirectorPlacementRule rule = request.placementRule;
            // ignoreTeamMemberLimit is never read, so there is no team size limit here, while the
            // game refuses a spawn for a full team unless that flag is set.
            if (!request.spawnCard || !request.spawnCard.prefab || (rule.placementMode != DirectorPlacementRule.PlacementMode.NearestNode && !rule.spawnOnTarget)) return null;
            Vector3 at = rule.placementMode == DirectorPlacementRule.PlacementMode.NearestNode ? rule.position : rule.spawnOnTarget.position;
            if (rule.placementMode == DirectorPlacementRule.PlacementMode.Approximate)
            {
                // The game places Approximate and NearestNode spawns on its ground node graph.
                // This stub uses the raw position for NearestNode, and for Approximate it only
                // shifts along x by a random distance between the minimum and maximum.
                at += new Vector3(request.rng.RangeFloat(rule.minDistance, rule.maxDistance), 0f, 0f);
            }
            GameObject spawned = request.spawnCard.DoSpawn(at, request);
            request.onSpawnedServer?.Invoke(new SpawnCard.SpawnResult { spawnedInstance = spawned });
            return spawned;
        }
    }

    public class CombatSquad : MonoBehaviour
    {
        private readonly List<CharacterMaster> members = new List<CharacterMaster>();
        public IReadOnlyList<CharacterMaster> readOnlyMembersList => members;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMember(CharacterMaster memberMaster)
        {
            if (!members.Contains(memberMaster)) members.Add(memberMaster);
        }
    }

    public class ScriptedCombatEncounter : MonoBehaviour
    {
        public struct SpawnInfo
        {
            public SpawnCard spawnCard;
            public Transform explicitSpawnPosition;
            public float cullChance;
        }

        public SpawnInfo[] spawns = new SpawnInfo[0];
        public bool hasSpawnedServer, grantUniqueBonusScaling;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public float maximumDistance = 100f;
        public CombatSquad combatSquad;

        private void Awake() => combatSquad = GetComponent<CombatSquad>();

        /// <summary>Spawns each entry once, on its point or near the encounter, into the combat squad.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginEncounter()
        {
            if (hasSpawnedServer) return;
            hasSpawnedServer = true;
            var rng = new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
            foreach (SpawnInfo s in spawns)
            {
                if (rng.nextNormalizedFloat < s.cullChance) continue;
                var rule = new DirectorPlacementRule
                {
                    placementMode = s.explicitSpawnPosition ? DirectorPlacementRule.PlacementMode.Direct : DirectorPlacementRule.PlacementMode.Approximate,
                    spawnOnTarget = s.explicitSpawnPosition ? s.explicitSpawnPosition : transform,
                    maxDistance = maximumDistance
                };
                var request = new DirectorSpawnRequest(s.spawnCard, rule, rng) { ignoreTeamMemberLimit = true, teamIndexOverride = teamIndex };
                request.onSpawnedServer += r => combatSquad.AddMember(r.spawnedInstance.GetComponent<CharacterMaster>());
                DirectorCore.instance.TrySpawnObject(request);
            }
        }
    }

    /// <summary>Spawns its card near itself every spawnInterval seconds while enabled.</summary>
    public class CombatDirector : MonoBehaviour
    {
        public SpawnCard spawnCard;
        public float spawnInterval = 5f;
        private float next;

        private void FixedUpdate()
        {
            // The game's director spends credits that build up over time on cards from the stage's
            // pools. This one spawns its single card each interval at no cost.
            if (Time.fixedTime < next) return;
            next = Time.fixedTime + spawnInterval;
            var rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, spawnOnTarget = transform, maxDistance = 30f };
            DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(spawnCard, rule, Run.instance.stageRng));
        }
    }

    public class BossGroup : MonoBehaviour
    {
        public int bonusRewardCount;
        public int droppedRewards;

        /// <summary>Each player gets one reward plus one for each bonus.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropRewards()
        {
            // Rewards are only tallied here in droppedRewards, while the game launches real
            // pickups.
            droppedRewards += FindObjectsOfType<PlayerCharacterMasterController>().Length * (1 + bonusRewardCount);
        }
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static TeleporterInteraction instance;
        public BossGroup bossGroup;
        public int shrineStacks;

        private void Awake() => bossGroup = GetComponent<BossGroup>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        /// <summary>A Mountain Shrine's effect: one more bonus reward from the boss.</summary>
        public void AddShrineStack()
        {
            shrineStacks++;
            bossGroup.bonusRewardCount++;
        }
    }

    /// <summary>Keeps what it took from each inventory, in the order taken.</summary>
    public class ItemStealController : MonoBehaviour
    {
        private readonly Dictionary<Inventory, List<ItemIndex>> stolen = new Dictionary<Inventory, List<ItemIndex>>();

        public void StealFrom(Inventory inventory)
        {
            if (!stolen.TryGetValue(inventory, out List<ItemIndex> taken)) stolen[inventory] = taken = new List<ItemIndex>();
            foreach (ItemIndex item in inventory.itemAcquisitionOrder.ToList())
            {
                int n = inventory.GetItemCountEffective(item);
                inventory.RemoveItemPermanent(item, n);
                taken.AddRange(Enumerable.Repeat(item, n));
            }
        }

        /// <summary>Gives the inventory back one item taken from it; false when it has nothing to reclaim.</summary>
        public bool ReclaimItemForInventory(Inventory inventory, int maxStacksToReclaim)
        {
            if (maxStacksToReclaim <= 0 || !stolen.TryGetValue(inventory, out List<ItemIndex> taken) || taken.Count == 0) return false;
            inventory.GiveItemPermanent(ItemCatalog.GetItemDef(taken[0]));
            taken.RemoveAt(0);
            return true;
        }
    }

    /// <summary>Phase 4 Mithrix: takes the players' items when he appears and keeps the order to give them back in.</summary>
    public class ReturnStolenItemsOnGettingHit : MonoBehaviour
    {
        public bool damageTrackingInitialized;
        public ItemStealController itemStealController;
        public List<Inventory> returnOrder = new List<Inventory>();
        public int nextReturnIndex;

        /// <summary>
        /// Nothing here gives items back on a hit. The game returns them as the body takes damage,
        /// while this stub only takes them on Start and records the order.
        /// </summary>
        private void Start()
        {
            itemStealController = GetComponent<ItemStealController>();
            foreach (PlayerCharacterMasterController player in FindObjectsOfType<PlayerCharacterMasterController>())
            {
                itemStealController.StealFrom(player.GetComponent<Inventory>());
                returnOrder.Add(player.GetComponent<Inventory>());
            }
            damageTrackingInitialized = true;
        }
    }
}

namespace RoR2.Artifacts
{
    public static class EliteOnlyArtifactManager
    {
        /// <summary>Whether the run has the artifact on.</summary>
        public static bool artifactEnabled;

        public static void PromoteIfHonor(CharacterMaster master, Xoroshiro128Plus rng, EliteDef[] eliteDefs)
        {
            // The stand-in game has one elite.
            if (artifactEnabled) PromoteAndApplyStats(master, rng, eliteDefs ?? new[] { RoR2Content.Elites.Lunar });
        }

        /// <summary>Gives the master one of the elites' equipment.</summary>
        public static void PromoteAndApplyStats(CharacterMaster master, Xoroshiro128Plus rng, EliteDef[] eliteDefs)
        {
            EliteDef elite = eliteDefs[(int)(rng.nextUlong % (ulong)eliteDefs.Length)];
            master.inventory.currentEquipmentIndex = elite.eliteEquipmentDef.equipmentIndex;
        }
    }
}
