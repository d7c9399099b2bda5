// The stand-in game's own content: its buffs, items, elite, bodies, effects and spawn cards, and the assets it loads by key.
using System;
using System.Collections;
using EntityStates;
using EntityStates.BrotherMonster;
using EntityStates.BrotherMonster.Weapon;
using RoR2;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Skills;
using RoR2.WwiseUtils;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Game
{
    public class GameContent : IContentPackProvider
    {
        private readonly ContentPack pack = new ContentPack();

        public string identifier => "RoR2.BaseContent";

        public GameContent()
        {
            RoR2Content.Buffs.HiddenInvincibility = Buff("bdHiddenInvincibility", true);
            DLC4Content.Buffs.DamageReduction = Buff("bdDamageReduction", false);
            Addressables.assets["RoR2/Base/Common/bdImmune.asset"] = Buff("bdImmune", false);
            Addressables.assets["RoR2/Base/EclipseRun/bdPermanentCurse.asset"] = Buff("bdPermanentCurse", false);
            RoR2Content.Items.AdaptiveArmor = ScriptableObject.CreateInstance<ItemDef>();
            RoR2Content.Items.AdaptiveArmor.name = "AdaptiveArmor";
            pack.itemDefs.Add(new[] { RoR2Content.Items.AdaptiveArmor });
            RoR2Content.Elites.Lunar = ScriptableObject.CreateInstance<EliteDef>();
            RoR2Content.Elites.Lunar.name = "edLunar";
            RoR2Content.Elites.Lunar.eliteEquipmentDef = ScriptableObject.CreateInstance<EquipmentDef>();
            RoR2Content.Elites.Lunar.eliteEquipmentDef.name = "EliteLunarEquipment";
            pack.equipmentDefs.Add(new[] { RoR2Content.Elites.Lunar.eliteEquipmentDef });

            Body("PlayerBody", 110f, TeamIndex.Player);
            Body("EnemyBody", 80f, TeamIndex.Monster);
            Addressables.assets["RoR2/Base/Brother/BrotherSlamImpact.prefab"] = Effect("BrotherSlamImpact", "Play_brother_slam_impact");
            GameObject armorEffect = Effect("BrotherSuperArmorEffect", "Play_brother_superarmor");
            GameObject brother = Brother("BrotherBody", 1000f, armorEffect);
            Addressables.assets["RoR2/Base/Brother/BrotherBody.prefab"] = brother;
            Bank(brother, "char_brother", false);
            Brother("BrotherHurtBodyP3", 1000f, armorEffect);
            GameObject hurt = Brother("BrotherHurtBody", 1400f, armorEffect);
            Machine(hurt, "Body");
            Machine(hurt, "Weapon");
            var skills = hurt.AddComponent<SkillLocator>();
            skills.primary = Skill(hurt, typeof(FireLunarShards), "Weapon", 6, 4f);
            skills.secondary = Skill(hurt, typeof(WeaponSlam), "Body", 1, 6f);
            hurt.AddComponent<ItemStealController>();
            hurt.AddComponent<ReturnStolenItemsOnGettingHit>();
            hurt.AddComponent<BaseAI>();

            Bank(Body("FalseSonBossBody", 2000f, TeamIndex.Monster), "char_falseson_boss", true);
            Bank(Body("FalseSonBody", 2000f, TeamIndex.Monster), "char_falseson", false);
            Bank(Body("HalcyoniteBody", 600f, TeamIndex.Monster), "char_halcyonite", false);
            Bank(Body("TitanGoldBody", 3000f, TeamIndex.Monster), "char_titangold", true);
            Card("cscLunarWisp", Body("LunarWispBody", 300f, TeamIndex.Monster), "RoR2/Base/LunarWisp/cscLunarWisp.asset");
            Card("cscLunarGolem", Body("LunarGolemBody", 400f, TeamIndex.Monster), "RoR2/Base/LunarGolem/cscLunarGolem.asset");
            Card("cscLunarExploder", Body("LunarExploderBody", 150f, TeamIndex.Monster), "RoR2/Base/LunarExploder/cscLunarExploder.asset");
            Card("cscBrother", brother, null);
            Card("cscBrotherHurt", hurt, null);

            // Effects whose components name the sounds that the parry's special values look for.
            Addressables.assets["RoR2/DLC3/Parry/ParryEffect.prefab"] = Effect("ParryEffect", null);
            Addressables.assets["RoR2/DLC3/Parry/ParryOrbEffect.prefab"] = Effect("ParryOrbEffect", "Play_deus_parry_orb");
            Addressables.assets["RoR2/DLC2/Elites/EliteAurelionite/AffixAurelioniteStrikeEffect.prefab"] = Effect("AffixAurelioniteStrikeEffect", "Play_aurelionite_gong");
            Addressables.assets["RoR2/DLC2/Halcyonite/LaserTriLaser.prefab"] = Effect("LaserTriLaser", "Play_halcyonite_laser_beam");
        }

        /// <summary>
        /// Nothing is loaded in this step here, because every def and prefab is built in the
        /// constructor; the game's own content provider loads its assets at this point.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        private BuffDef Buff(string name, bool hidden)
        {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.isHidden = hidden;
            b.iconSprite = new Sprite();
            pack.buffDefs.Add(new[] { b });
            return b;
        }

        private GameObject Body(string name, float health, TeamIndex team)
        {
            GameObject go = GameObject.CreatePrefab(name);
            var body = go.AddComponent<CharacterBody>();
            body.baseMaxHealth = health;
            body.levelMaxHealth = health / 10f * 3f;
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = team;
            pack.bodyPrefabs.Add(new[] { go });
            return go;
        }

        private GameObject Brother(string name, float health, GameObject armorEffect)
        {
            GameObject go = Body(name, health, TeamIndex.Monster);
            var armor = go.AddComponent<BrotherSuperArmorController>();
            armor.buffToApply = DLC4Content.Buffs.DamageReduction;
            armor.applicationEffectPrefab = armorEffect;
            return go;
        }

        private static GameObject Effect(string name, string sound)
        {
            GameObject go = GameObject.CreatePrefab(name);
            go.AddComponent<EffectComponent>().soundName = sound;
            return go;
        }

        /// <summary>The body's sound bank, on an inactive child: an AkBank, or the game's loader of bank names.</summary>
        private static void Bank(GameObject body, string bank, bool loader)
        {
            GameObject child = GameObject.CreatePrefab("Sounds");
            child.transform.SetParent(body.transform);
            child.SetActive(false);
            if (loader) child.AddComponent<SoundbankLoader>().soundbankStrings = new[] { bank };
            else child.AddComponent<AkBank>().data = new AkBank.BankData { Name = bank };
        }

        private static void Machine(GameObject body, string name)
        {
            body.AddComponent<EntityStateMachine>().customName = name;
        }

        private static GenericSkill Skill(GameObject body, Type state, string machine, int stock, float recharge)
        {
            var def = ScriptableObject.CreateInstance<SkillDef>();
            def.activationState = state;
            def.activationStateMachineName = machine;
            def.baseMaxStock = stock;
            def.baseRechargeInterval = recharge;
            var skill = body.AddComponent<GenericSkill>();
            skill.skillDef = def;
            return skill;
        }

        private static void Card(string name, GameObject body, string key)
        {
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = name;
            card.prefab = body;
            World.cards[name] = card;
            if (key != null) Addressables.assets[key] = card;
        }
    }
}
