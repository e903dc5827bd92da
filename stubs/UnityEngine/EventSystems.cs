// Stand-in for Unity's UnityEngine.EventSystems (UIBehaviour, EventSystem, pointer events and handler interfaces) and UnityEngine.Events (UnityAction, UnityEvent).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    // current is the first enabled EventSystem, as in Unity.
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;

        public static EventSystem current
        {
            get => systems.Count > 0 ? systems[0] : null;
            // Setting current to a system that is not enabled does nothing and reports nothing.
            // Unity logs an error when asked to make an unknown EventSystem current.
            set { if (systems.Remove(value)) systems.Insert(0, value); }
        }
        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (this.selected == selected) return;
            this.selected = selected;
            // Only the new object is told it was selected. Unity also sends a deselect event to
            // the previously selected object before selecting the new one.
            if (selected) foreach (Selectable s in selected.GetComponents<Selectable>()) s.OnSelect(pointer);
        }

        protected override void OnEnable() => systems.Add(this);
        protected override void OnDisable() => systems.Remove(this);
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped. Unity's BaseEventData keeps it and exposes the
        /// current input module through it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Persistent calls are the inspector-wired part of an event: target, method name and an optional object argument, kept under Unity's field names.
    [Serializable]
    public abstract class UnityEventBase
    {
        [Serializable] class PersistentCallGroup { public List<PersistentCall> m_Calls = new List<PersistentCall>(); }
        [Serializable] class ArgumentCache { public Object m_ObjectArgument; }
        [Serializable]
        class PersistentCall
        {
            public Object m_Target;
            public string m_MethodName;
            public bool m_UsesObjectArgument;
            public ArgumentCache m_Arguments = new ArgumentCache();
        }

        PersistentCallGroup m_PersistentCalls = new PersistentCallGroup();

        public void AddPersistentListener<T>(UnityAction<T> call, T argument) where T : Object
            => m_PersistentCalls.m_Calls.Add(new PersistentCall
            {
                m_Target = call.Target as Object, m_MethodName = call.Method.Name, m_UsesObjectArgument = true,
                m_Arguments = new ArgumentCache { m_ObjectArgument = argument },
            });

        protected void InvokePersistent(object[] args)
        {
            foreach (PersistentCall call in m_PersistentCalls.m_Calls.ToArray())
            {
                if (!call.m_Target) continue;
                object[] use = call.m_UsesObjectArgument ? new object[] { call.m_Arguments.m_ObjectArgument } : args;
                MethodInfo method = Array.Find(call.m_Target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    m => m.Name == call.m_MethodName && m.GetParameters().Length == use.Length);
                method?.Invoke(call.m_Target, use);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke()
        {
            InvokePersistent(new object[0]);
            foreach (UnityAction call in calls.ToArray()) call();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0)
        {
            InvokePersistent(new object[] { arg0 });
            foreach (UnityAction<T0> call in calls.ToArray()) call(arg0);
        }
    }
}
