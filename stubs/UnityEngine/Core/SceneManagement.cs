// Stand-in for UnityEngine.SceneManagement: scenes as named sets of root objects, LoadScene that unloads the
// previous scene (everything not kept by DontDestroyOnLoad or HideFlags.DontSave is destroyed), scene events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        private static int s_NextHandle;
        internal readonly int handle = ++s_NextHandle;
        internal readonly string name;
        internal bool isLoaded = true;
        internal SceneData(string name) => this.name = name;
    }

    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        private readonly SceneData m_Data;
        internal Scene(SceneData data) => m_Data = data;

        public int handle => m_Data?.handle ?? 0;
        public string name => m_Data?.name;
        public bool IsValid() => m_Data != null && m_Data.isLoaded;

        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
        public bool Equals(Scene other) => m_Data == other.m_Data;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        internal SceneData Data => m_Data;
    }

    public static class SceneManager
    {
        internal static SceneData ActiveSceneData = new SceneData("SampleScene");
        private static SceneData s_DontDestroyOnLoad;
        private static readonly List<SceneData> s_Loaded = new List<SceneData> { ActiveSceneData };

        internal static SceneData DontDestroyOnLoadScene =>
            s_DontDestroyOnLoad ??= new SceneData("DontDestroyOnLoad");

        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new Scene(ActiveSceneData);

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid()) throw new ArgumentException("MoveGameObjectToScene needs a valid object and a loaded scene.");
            if (go.transform.parent != null) throw new ArgumentException("Gameobject is not a root in a scene");
            go.m_Scene = scene.Data;
        }

        // Loads a new, empty scene by that name in place of the loaded ones. Objects in the unloaded scenes are
        // destroyed, except those in the DontDestroyOnLoad scene and roots flagged HideFlags.DontSave, which Unity
        // keeps too (they move to the new scene).
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        /// <summary>
        /// Here the switch happens at once, inside this call, and any name yields a new empty
        /// scene. Unity completes LoadScene only in the next frame and refuses scene names that are
        /// not in the build settings.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var data = new SceneData(sceneName);
            if (mode == LoadSceneMode.Additive)
            {
                s_Loaded.Add(data);
                sceneLoaded?.Invoke(new Scene(data), mode);
                return;
            }

            Scene previous = GetActiveScene();
            SceneData[] unloaded = s_Loaded.ToArray();
            s_Loaded.Clear();
            s_Loaded.Add(data);
            ActiveSceneData = data;
            foreach (Transform root in Transform.Roots.ToArray())
            {
                GameObject go = root.m_GameObject;
                if (go is null || go.m_Destroyed || Array.IndexOf(unloaded, go.m_Scene) < 0) continue;
                if ((go.hideFlags & (HideFlags.DontSaveInBuild | HideFlags.DontSaveInEditor)) != 0) go.m_Scene = data;
                else Object.DestroyImmediate(go);
            }
            foreach (SceneData s in unloaded)
            {
                s.isLoaded = false;
                sceneUnloaded?.Invoke(new Scene(s));
            }
            activeSceneChanged?.Invoke(previous, new Scene(data));
            sceneLoaded?.Invoke(new Scene(data), mode);
        }
    }
}
