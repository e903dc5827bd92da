// Stand-in for the game's entity state machines: named machines on an object that run one state at a time.
using System;
using UnityEngine;
using EntityStates;
using RoR2;

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer ? outer.gameObject : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void Update() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
    }

    public class Idle : EntityState { }

    // The dead body is removed a short while after death.
    public class GenericCharacterDeath : EntityState
    {
        /// <summary>
        /// This stub only destroys the body once this time has passed. The game's death state also
        /// plays the death animation and sound before the body goes.
        /// </summary>
        public const float bodyLingerDuration = 2f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= bodyLingerDuration && gameObject) UnityEngine.Object.Destroy(gameObject);
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType = new SerializableEntityStateType(typeof(Idle));
        public SerializableEntityStateType mainStateType = new SerializableEntityStateType(typeof(Idle));
        public EntityState state { get; private set; }
        EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        internal static EntityState Create(SerializableEntityStateType type) =>
            type.stateType != null && typeof(EntityState).IsAssignableFrom(type.stateType) ? (EntityState)Activator.CreateInstance(type.stateType) : new Idle();

        void Start()
        {
            if (state == null && nextState == null) SetState(Create(initialStateType));
        }

        public void SetNextState(EntityState newNextState) => nextState = newNextState;

        public void SetNextStateToMain() => SetNextState(Create(mainStateType));

        public void SetState(EntityState newState)
        {
            nextState = null;
            if (state != null) state.OnExit();
            state = newState;
            if (state == null) return;
            state.outer = this;
            state.OnEnter();
        }

        void Update()
        {
            if (state != null) state.Update();
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            if (state != null) state.FixedUpdate();
        }
    }
}
