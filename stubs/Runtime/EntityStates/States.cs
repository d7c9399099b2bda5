// Stand-in for the game's entity states (EntityStates.*): the states the plug-ins name and the sound strings they read.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer.gameObject;
        public CharacterBody characterBody => outer ? outer.GetComponent<CharacterBody>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
    }

    public class Idle : EntityState { }

    /// <summary>Lasts duration seconds, then goes on to NextState, or back to the main state.</summary>
    public class BaseState : EntityState
    {
        protected virtual float duration => 0.5f;
        protected virtual EntityState NextState() => null;

        /// <summary>
        /// In this stub every state leaves by itself once fixedAge reaches duration; the game's
        /// BaseState has no such timer, and each state decides when to leave.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge < duration) return;
            EntityState next = NextState();
            if (next != null) outer.SetNextState(next);
            else outer.SetNextStateToMain();
        }
    }
}

namespace EntityStates.BrotherMonster
{
    public class WeaponSlam : BaseState
    {
        public static string attackSoundString = "Play_brother_hammer_swing";
        public static GameObject slamImpactEffect;
    }

    /// <summary>The lunar orb slam: costs him 8% of his current health unless the run's Karma meets requiredKarmaForNoSelfDamage.</summary>
    public class FistSlam : BaseState
    {
        public static int requiredKarmaForNoSelfDamage = 1;
        protected override float duration => 1.5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter()
        {
            base.OnEnter();
            KarmaManager km = KarmaManager.instance;
            HealthComponent hc = characterBody.healthComponent;
            if ((km ? km.GetEffectiveKarma() : 0) < requiredKarmaForNoSelfDamage) hc.Networkhealth = hc.health * 0.92f;
        }
    }

    public class UltEnterState : BaseState
    {
        public static string soundString = "Play_brother_ult_enter";
        protected override EntityState NextState() => new UltChannelState();
    }

    public class UltChannelState : BaseState
    {
        public static string enterSoundString = "Play_brother_ult_channel";
        protected override float duration => 2f;
        protected override EntityState NextState() => new UltExitState();
    }

    public class UltExitState : BaseState { }
}

namespace EntityStates.BrotherMonster.Weapon
{
    /// <summary>One lunar shard.</summary>
    public class FireLunarShards : BaseState
    {
        protected override float duration => 0.25f;
    }
}

namespace EntityStates.Halcyonite
{
    public class TriLaser : BaseState
    {
        public static string attackSoundString = "Play_halcyonite_trilaser";
    }
}

namespace EntityStates.FalseSon
{
    public class LaserFatherCharged : BaseState
    {
        public static string playAttackSoundString = "Play_falseson_laser_attack";
        public static string playLoopSoundString = "Play_falseson_laser_loop";
        public static string stopLoopSoundString = "Stop_falseson_laser_loop";
    }
}

namespace EntityStates.Missions.BrotherEncounter
{
    /// <summary>
    /// A phase of the Mithrix fight. Entering it turns on the phase's sub-objects (its spawners) and
    /// begins its encounter, both children of the encounter's state machine's object.
    /// </summary>
    public class BrotherEncounterPhaseBaseState : EntityState
    {
        public GameObject phaseControllerSubObjectContainer;
        protected virtual int phase => 0;

        public override void OnEnter()
        {
            Transform phaseObject = outer.transform.Find("BrotherEncounter, Phase " + phase);
            if (!phaseObject) return;
            Transform container = phaseObject.Find("PhaseObjects");
            if (container)
            {
                phaseControllerSubObjectContainer = container.gameObject;
                container.gameObject.SetActive(true);
            }
            phaseObject.GetComponent<ScriptedCombatEncounter>()?.BeginEncounter();
        }

        public override void OnExit()
        {
            if (phaseControllerSubObjectContainer) phaseControllerSubObjectContainer.SetActive(false);
        }
    }

    public class Phase1 : BrotherEncounterPhaseBaseState
    {
        protected override int phase => 1;
    }

    public class Phase2 : BrotherEncounterPhaseBaseState
    {
        protected override int phase => 2;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();
    }

    public class Phase3 : BrotherEncounterPhaseBaseState
    {
        protected override int phase => 3;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() => base.OnEnter();
    }

    public class Phase4 : BrotherEncounterPhaseBaseState
    {
        protected override int phase => 4;
    }
}
