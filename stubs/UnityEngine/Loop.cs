// Stand-in for Unity's player loop: the host's frame driver (EngineLoop), MonoBehaviour message dispatch and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        public const float FrameTime = 1f / 60f;
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public static bool InFrame { get; private set; }

        // One frame: Start for new behaviours, FixedUpdate (per fixed step due), Update, coroutines, LateUpdate, deferred destroys, pending scene load.
        public static void Step()
        {
            if (InFrame) throw new InvalidOperationException("EngineLoop.Step was called from inside a frame.");
            InFrame = true;
            try
            {
                Time.BeginFrame();
                while (Time.NextFixedStep()) { RunStarts(); Call("FixedUpdate"); }
                RunStarts();
                Call("Update");
                RunCoroutines();
                RunStarts();
                Call("LateUpdate");
                Object.FlushDestroys();
                SceneManager.FlushPending();
                Object.FlushDestroys();
                Object.Compact();
            }
            finally { InFrame = false; }
        }
        public static void Step(int frames) { for (int i = 0; i < frames; i++) Step(); }

        public static void PressKey(KeyCode key) => Input.Set(key, true);
        public static void ReleaseKey(KeyCode key) => Input.Set(key, false);
        public static void MoveMouse(Vector2 position) => Input.mousePosition = position;

        // A prefab-like GameObject outside any scene: its components get no messages and FindObjectsOfType skips it; Instantiate puts live clones into the scene.
        public static GameObject CreatePrefab(string name) => new GameObject(name, default(Scene));

        internal static void Register(MonoBehaviour b) => behaviours.Add(b);
        internal static void Unregister(MonoBehaviour b) => behaviours.Remove(b);

        static void RunStarts()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.enabledNow || b.started) continue;
                b.started = true;
                if (Send(b, "Start") is IEnumerator routine && b.enabledNow) StartCoroutine(b, routine);
            }
        }

        static void Call(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.enabledNow && b.started && !b.destroyed) Send(b, message);
        }

        // Messages are found by name on the object's own class and its bases below MonoBehaviour/ScriptableObject, at any access level, without parameters.
        internal static object Send(Object target, string message)
        {
            if (!(target is MonoBehaviour) && !(target is ScriptableObject)) return null;
            Type type = target.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            if (method == null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) { Debug.LogError("StartCoroutine: routine is null."); return null; }
            if (!owner.owner.IsLive) { Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!"); return null; }
            var c = new Coroutine(owner, routine);
            (owner.routines ??= new List<Coroutine>()).Add(c);
            coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            if (owner.routines == null || owner.routines.Count == 0) return;
            foreach (Coroutine c in owner.routines) c.done = true;
            owner.routines.Clear();
        }

        static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.done) continue;
                if (c.waitFor != null) { if (!c.waitFor.done) continue; c.waitFor = null; }
                else if (Time.frameCount < c.resumeFrame || Time.time < c.resumeTime) continue;
                Advance(c);
            }
            coroutines.RemoveAll(c => c.done);
        }

        // Runs a coroutine until it waits: null (or any other value) waits one frame, WaitForSeconds until scaled time has passed, a Coroutine waits for that one, an IEnumerator (CustomYieldInstruction, async handle, nested routine) runs nested.
        static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(c); return; }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) { Finish(c); return; }
                    continue;
                }
                object yielded = top.Current;
                if (yielded is Coroutine other) { if (!other.done) { c.waitFor = other; return; } continue; }
                if (yielded is IEnumerator nested) { c.stack.Push(nested); continue; }
                // Every yield other than a nested routine, a Coroutine or WaitForSeconds resumes
                // in the next frame's coroutine pass. Unity resumes WaitForEndOfFrame at the end
                // of the current frame and WaitForFixedUpdate after the next fixed step.
                c.resumeFrame = Time.frameCount + 1;
                c.resumeTime = yielded is WaitForSeconds wait ? Time.time + wait.seconds : 0f;
                return;
            }
        }

        static void Finish(Coroutine c)
        {
            c.done = true;
            c.owner.routines?.Remove(c);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal Coroutine waitFor;
        internal int resumeFrame;
        internal float resumeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }
}
