// Stand-in for Unity's scene management: the active scene, LoadScene by name (destroys what is not DontDestroyOnLoad), the DontDestroyOnLoad scene.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
        public bool IsValid() => handle != 0;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        static int lastHandle = 1;
        static string pendingLoad;
        internal static Scene active = new Scene(1, "Init");
        internal static readonly Scene dontDestroy = new Scene(-1, "DontDestroyOnLoad");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => active;

        // Inside a frame the load happens at the end of it (after deferred destroys), like Unity; outside a frame at once.
        public static void LoadScene(string sceneName)
        {
            if (EngineLoop.InFrame) pendingLoad = sceneName;
            else Load(sceneName);
        }

        internal static void FlushPending()
        {
            if (pendingLoad == null) return;
            string name = pendingLoad;
            pendingLoad = null;
            Load(name);
        }

        static void Load(string sceneName)
        {
            var roots = new List<GameObject>();
            foreach (Object o in Object.all)
                if (o is GameObject g && !g.destroyed && g.transform.parent is null && g.sceneRef.IsValid() && g.sceneRef.handle != dontDestroy.handle) roots.Add(g);
            foreach (GameObject g in roots) Object.DestroyNow(g);
            active = new Scene(++lastHandle, sceneName);
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
