// The host's side of the stand-in game: start-up, a new stage, spawning players and monsters, Mithrix's arena and the teleporter.
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;

namespace Game
{
    public static class World
    {
        public static readonly Dictionary<string, CharacterSpawnCard> cards = new Dictionary<string, CharacterSpawnCard>();
        private static bool booted;

        /// <summary>
        /// The game's start: its content, the loader with the plug-ins of the folder (config files go
        /// to the config folder beside it), then the content start-up that ends in RoR2Application.onLoad.
        /// </summary>
        public static void Boot(string pluginsFolder)
        {
            if (booted) return;
            booted = true;
            var content = new GameContent();
            ContentManager.collectContentPackProviders += add => add(content);
            Language.SetCurrentLanguage("en");
            var app = new GameObject("RoR2Application");
            app.AddComponent<RoR2ApplicationTicker>();
            app.AddComponent<RoR2.Console>();
            Object.DontDestroyOnLoad(app);
            Chainloader.Start(pluginsFolder, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(pluginsFolder).TrimEnd('/')), "config"));
            ContentManager.Load();
        }

        /// <summary>A new stage of a run: the run, its Karma, the director, the HUD and the chat box.</summary>
        public static void NewStage()
        {
            Loop.ResetScene();
            LocalUserManager.readOnlyLocalUsersList.Clear();
            var run = new GameObject("Run");
            run.AddComponent<Run>();
            run.AddComponent<KarmaManager>();
            run.AddComponent<DirectorCore>();
            new GameObject("Stage").AddComponent<Stage>();
            new GameObject("HUD").AddComponent<BuffDisplay>();
            new GameObject("ChatBox").AddComponent<ChatBox>();
            Loop.Frame();
        }

        /// <summary>A player; the first one is the local user.</summary>
        public static CharacterMaster SpawnPlayer(string userName)
        {
            CharacterMaster master = CharacterMaster.Spawn(BodyCatalog.FindBodyPrefab("PlayerBody"), TeamIndex.Player, default);
            var user = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            user.master = master;
            user.userName = userName;
            master.gameObject.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            if (LocalUserManager.readOnlyLocalUsersList.Count == 0) LocalUserManager.readOnlyLocalUsersList.Add(new LocalUser { currentNetworkUser = user });
            return master;
        }

        public static CharacterMaster SpawnMonster(string bodyName, Vector3 position = default)
        {
            return CharacterMaster.Spawn(BodyCatalog.FindBodyPrefab(bodyName), TeamIndex.Monster, position);
        }

        public static void Hit(CharacterBody target, float damage, GameObject attacker, GameObject inflictor = null, DamageType type = DamageType.Generic)
        {
            target.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage,
                attacker = attacker,
                inflictor = inflictor ?? attacker,
                damageType = new DamageTypeCombo { damageType = type }
            });
        }

        /// <summary>
        /// Mithrix's arena: a state machine for the fight's phases, and for each phase its encounter
        /// with a combat squad. Phase 2 spawns Wisps and Golems on two points each and phases 2 and 3
        /// have Lunar Chimera spawners, off until the phase begins.
        /// </summary>
        public static EntityStateMachine MoonArena()
        {
            var arena = new GameObject("BrotherMissionController");
            var machine = arena.AddComponent<EntityStateMachine>();
            machine.customName = "Main";
            Encounter(arena, 1, (cards["cscBrother"], null));
            GameObject p2 = Encounter(arena, 2, (cards["cscLunarWisp"], Point(0f)), (cards["cscLunarWisp"], Point(10f)), (cards["cscLunarGolem"], Point(20f)), (cards["cscLunarGolem"], Point(30f)));
            Spawners(p2, "cscLunarWisp", "cscLunarExploder");
            Spawners(Encounter(arena, 3, (cards["cscBrother"], null)), "cscLunarGolem");
            Encounter(arena, 4, (cards["cscBrotherHurt"], null));
            return machine;
        }

        private static Transform Point(float x)
        {
            var point = new GameObject("SpawnPoint").transform;
            point.position = new Vector3(x, 0f, 50f);
            return point;
        }

        private static GameObject Encounter(GameObject arena, int phase, params (CharacterSpawnCard card, Transform point)[] spawns)
        {
            var go = new GameObject("BrotherEncounter, Phase " + phase);
            go.transform.SetParent(arena.transform);
            go.AddComponent<CombatSquad>();
            var encounter = go.AddComponent<ScriptedCombatEncounter>();
            var infos = new List<ScriptedCombatEncounter.SpawnInfo>();
            foreach (var s in spawns)
            {
                s.point?.SetParent(go.transform);
                infos.Add(new ScriptedCombatEncounter.SpawnInfo { spawnCard = s.card, explicitSpawnPosition = s.point });
            }
            encounter.spawns = infos.ToArray();
            return go;
        }

        private static void Spawners(GameObject encounter, params string[] cardNames)
        {
            var container = new GameObject("PhaseObjects");
            container.transform.SetParent(encounter.transform);
            container.SetActive(false);
            foreach (string card in cardNames)
            {
                var director = new GameObject("CombatDirector").AddComponent<CombatDirector>();
                director.transform.SetParent(container.transform);
                director.spawnCard = cards[card];
            }
        }

        public static TeleporterInteraction Teleporter()
        {
            var go = new GameObject("Teleporter");
            go.AddComponent<BossGroup>();
            return go.AddComponent<TeleporterInteraction>();
        }
    }
}
