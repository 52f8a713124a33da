// Stand-in for UnityEngine.SceneManagement's SceneManager (Unity does not run here): loads the scenes the host registered.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        private static readonly List<KeyValuePair<string, Action>> s_Registered = new List<KeyValuePair<string, Action>>();
        private static readonly List<(AsyncOperation Operation, int Index, LoadSceneMode Mode)> s_AsyncLoads = new List<(AsyncOperation, int, LoadSceneMode)>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static event UnityAction<Scene> sceneUnloaded;

        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => PlayerLoop.LoadedScenes.Count;

        public static int sceneCountInBuildSettings => s_Registered.Count;

        internal static IReadOnlyCollection<string> RegisteredNames => s_Registered.ConvertAll(p => p.Key);

        public static Scene GetActiveScene() => new Scene(PlayerLoop.ActiveScene);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadScene(Require(sceneName), mode);

        // Inside a frame the load happens at its end, as Unity loads on the next frame; outside, at once.
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode)
        {
            Require(sceneBuildIndex);
            if (PlayerLoop.InStep)
            {
                PlayerLoop.RunAtEndOfFrame(() => LoadNow(sceneBuildIndex, mode));
            }
            else
            {
                LoadNow(sceneBuildIndex, mode);
            }
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(Require(sceneName), LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadSceneAsync(Require(sceneName), mode);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);

        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode)
        {
            Require(sceneBuildIndex);
            var operation = new AsyncOperation();
            s_AsyncLoads.Add((operation, sceneBuildIndex, mode));
            return operation;
        }

        internal static int IndexOf(string sceneName) => s_Registered.FindIndex(p => p.Key == sceneName);

        internal static void Register(string name, Action build)
        {
            int index = IndexOf(name);
            if (index >= 0)
            {
                s_Registered[index] = new KeyValuePair<string, Action>(name, build);
            }
            else
            {
                s_Registered.Add(new KeyValuePair<string, Action>(name, build));
            }
        }

        private static int Require(string sceneName)
        {
            int index = IndexOf(sceneName);
            if (index < 0)
            {
                // Unity logs an error for a scene that is not in the build settings and loads
                // nothing (LoadSceneAsync returns null). This stub throws ArgumentException
                // instead, from every LoadScene and LoadSceneAsync overload.
                throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings.");
            }

            return index;
        }

        private static void Require(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= s_Registered.Count)
            {
                // Unity logs an error for a scene that is not in the build settings and loads
                // nothing (LoadSceneAsync returns null). This stub throws ArgumentException
                // instead, from every LoadScene and LoadSceneAsync overload.
                throw new ArgumentException("Scene with build index " + sceneBuildIndex + " couldn't be loaded because it has not been added to the build settings.");
            }
        }

        // Asynchronous loads finish at the start of the next frame once activation is allowed.
        internal static void RunAsyncLoads()
        {
            foreach ((AsyncOperation Operation, int Index, LoadSceneMode Mode) load in s_AsyncLoads.ToArray())
            {
                if (!load.Operation.allowSceneActivation)
                {
                    load.Operation.SetProgress(0.9f);
                    continue;
                }

                s_AsyncLoads.Remove(load);
                LoadNow(load.Index, load.Mode);
                load.Operation.Complete();
            }
        }

        /// <summary>
        /// Not part of Unity's SceneManager: this internal hook drops pending asynchronous loads
        /// without completing their operations.
        /// </summary>
        internal static void ResetLoads() => s_AsyncLoads.Clear();

        // Single: the loaded scenes' objects go (not DontDestroyOnLoad ones); the builder runs with Awake/OnEnable
        // deferred, which then run in DefaultExecutionOrder order.
        private static void LoadNow(int index, LoadSceneMode mode)
        {
            Scene previous = GetActiveScene();
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneState old in PlayerLoop.LoadedScenes.ToArray())
                {
                    foreach (GameObject root in old.Roots.ToArray())
                    {
                        PlayerLoop.DestroyNow(root);
                    }

                    old.IsLoaded = false;
                    PlayerLoop.LoadedScenes.Remove(old);
                    Raise(() => sceneUnloaded?.Invoke(new Scene(old)));
                }
            }

            var scene = new SceneState(s_Registered[index].Key, index) { IsLoaded = false };
            PlayerLoop.LoadedScenes.Add(scene);
            if (mode == LoadSceneMode.Single)
            {
                PlayerLoop.ActiveScene = scene;
            }

            SceneState outer = PlayerLoop.LoadTarget;
            PlayerLoop.LoadTarget = scene;
            PlayerLoop.BeginDefer();
            try
            {
                s_Registered[index].Value?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                PlayerLoop.LoadTarget = outer;
                scene.IsLoaded = true;
                PlayerLoop.EndDefer(true);
            }

            Time.MarkLevelLoad();
            Raise(() => sceneLoaded?.Invoke(new Scene(scene), mode));
            if (mode == LoadSceneMode.Single)
            {
                Raise(() => activeSceneChanged?.Invoke(previous, new Scene(scene)));
            }
        }

        private static void Raise(Action raise)
        {
            try
            {
                raise();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
