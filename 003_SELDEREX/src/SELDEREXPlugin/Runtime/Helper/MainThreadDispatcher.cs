using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace SELDEREX.Helper
{
    /// <summary>
    /// Runs actions queued from any thread (serial reader, native BLE callbacks, tasks) on the main thread,
    /// in order, during the Update of a hidden DontDestroyOnLoad object.
    /// </summary>
    public class MainThreadDispatcher : MonoBehaviour
    {
        private static readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();
        private static MainThreadDispatcher host;

        // A new play session (Enter Play Mode without a domain reload) drops what the last one queued and never ran.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticRuntimeState()
        {
            while (actions.TryDequeue(out _))
            {
            }

            host = null;
        }

        public static void Init()
        {
            if (host != null)
            {
                return;
            }

            GameObject go = new GameObject("[SELDEREX MainThreadDispatcher]");
            go.hideFlags = HideFlags.HideInHierarchy;
            UnityEngine.Object.DontDestroyOnLoad(go);
            host = go.AddComponent<MainThreadDispatcher>();
        }

        public static void ExecuteOnMainThread(Action action)
        {
            if (action != null)
            {
                actions.Enqueue(action);
            }
        }

        private void Update()
        {
            if (host != this)
            {
                return;
            }

            // Run only what is queued now; actions queued while running wait for the next frame.
            int count = actions.Count;
            while (count-- > 0 && actions.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private void OnDestroy()
        {
            if (host == this)
            {
                host = null;
            }
        }
    }
}
