// Stand-in for the game (RoR2, RoR2.Skills, RoR2.CharacterAI): state machines, skills and a plain monster AI.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public Type mainStateType = typeof(Idle);
        public EntityState state;
        private EntityState nextState;

        private void Start()
        {
            if (state == null) SetState((EntityState)Activator.CreateInstance(mainStateType));
        }

        private void FixedUpdate()
        {
            EntityState next = nextState;
            nextState = null;
            if (next != null) SetState(next);
            state?.FixedUpdate();
        }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            return gameObject.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName);
        }

        public void SetNextState(EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => nextState = (EntityState)Activator.CreateInstance(mainStateType);
        public bool IsInMainState() => nextState == null && state != null && state.GetType() == mainStateType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(EntityState newState)
        {
            state?.OnExit();
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    /// <summary>A skill whose stocks all come back the skill's recharge interval after the first is spent.</summary>
    public class GenericSkill : MonoBehaviour
    {
        public SkillDef skillDef;
        public CharacterBody characterBody;
        public int stock;
        private EntityStateMachine activationStateMachine;
        private float recharge;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            activationStateMachine = EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName);
            stock = skillDef.baseMaxStock;
        }

        private void FixedUpdate()
        {
            // When the interval passes, stock goes straight back to the maximum. The game instead
            // adds the skill definition's recharge stock, one by default, at each interval.
            if (stock >= skillDef.baseMaxStock || (recharge += Time.fixedDeltaTime) < skillDef.baseRechargeInterval) return;
            stock = skillDef.baseMaxStock;
            recharge = 0f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsReady() => stock > 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanExecute() => IsReady() && activationStateMachine && activationStateMachine.IsInMainState();

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            activationStateMachine.SetState((EntityState)Activator.CreateInstance(skillDef.activationState));
            stock--;
            return true;
        }
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public Type activationState;
        public string activationStateMachineName;
        public int baseMaxStock = 1;
        public float baseRechargeInterval = 5f;
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>
    /// Once every state machine of the body has been in its main state for a whole tick (the AI reacts
    /// a tick late), fires the first skill that can execute.
    /// </summary>
    public class BaseAI : MonoBehaviour
    {
        private bool wasIdle;

        private void FixedUpdate()
        {
            var body = GetComponent<CharacterBody>();
            var skills = GetComponent<SkillLocator>();
            bool idle = body.healthComponent.alive && GetComponents<EntityStateMachine>().All(m => m.IsInMainState());
            bool react = idle && wasIdle;
            wasIdle = idle;
            if (!react) return;
            // The game's AI chooses skills through its skill drivers, with their conditions and
            // targets, while this stub only tries the four slots in order.
            foreach (GenericSkill s in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
            {
                if (s && s.ExecuteIfReady()) return;
            }
        }
    }
}
