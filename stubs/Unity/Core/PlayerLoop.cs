// Stand-in for Unity's player loop (Unity does not run here): live objects, frame phases, coroutines, invokes and the destroy queue.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        internal enum Phase
        {
            FixedUpdate,
            Update,
            EndOfFrame,
        }

        private sealed class PendingInvoke
        {
            public MonoBehaviour Target;
            public string Method;
            public double Due;
            public float Repeat;
        }

        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<SceneState> LoadedScenes = new List<SceneState>();
        internal static SceneState ActiveScene;
        internal static SceneState DontDestroyScene;
        internal static SceneState LoadTarget;
        internal static UnitySynchronizationContext Context = new UnitySynchronizationContext();

        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();
        private static readonly List<KeyValuePair<Object, double>> s_DestroyQueue = new List<KeyValuePair<Object, double>>();
        private static readonly List<Action> s_EndOfFrame = new List<Action>();
        private static readonly List<MonoBehaviour> s_Pending = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, int> s_Orders = new Dictionary<Type, int>();
        private static int s_DeferDepth;
        private static bool s_QuitSent;

        static PlayerLoop()
        {
            ResetScenes();
        }

        internal static bool InStep { get; private set; }

        internal static bool Deferring => s_DeferDepth > 0;

        // New root objects go to the scene being loaded, else to the active scene.
        internal static SceneState TargetScene => LoadTarget ?? ActiveScene;

        internal static void Register(Object obj)
        {
            lock (Live)
            {
                Live.Add(obj);
            }
        }

        internal static void Unregister(Object obj)
        {
            lock (Live)
            {
                Live.Remove(obj);
            }
        }

        internal static Object[] LiveSnapshot()
        {
            lock (Live)
            {
                return Live.ToArray();
            }
        }

        internal static int ExecutionOrder(Type type)
        {
            lock (s_Orders)
            {
                if (!s_Orders.TryGetValue(type, out int order))
                {
                    order = type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0;
                    s_Orders[type] = order;
                }

                return order;
            }
        }

        private static int Compare(MonoBehaviour a, MonoBehaviour b)
        {
            int byOrder = ExecutionOrder(a.GetType()).CompareTo(ExecutionOrder(b.GetType()));
            // Unity leaves the order among scripts with equal execution order undefined; this stub
            // breaks ties by instance id, so those scripts run in creation order.
            return byOrder != 0 ? byOrder : a.GetInstanceID().CompareTo(b.GetInstanceID());
        }

        internal static void AddBehaviour(MonoBehaviour behaviour)
        {
            int index = s_Behaviours.BinarySearch(behaviour, Comparer<MonoBehaviour>.Create(Compare));
            s_Behaviours.Insert(index < 0 ? ~index : index, behaviour);
        }

        internal static void RemoveBehaviour(MonoBehaviour behaviour)
        {
            s_Behaviours.Remove(behaviour);
            s_Invokes.RemoveAll(i => ReferenceEquals(i.Target, behaviour));
        }

        // Awake/OnEnable wait while a scene is built or an object is cloned; EndDefer runs them.
        internal static void BeginDefer() => s_DeferDepth++;

        internal static void AddPending(MonoBehaviour behaviour)
        {
            if (!s_Pending.Contains(behaviour))
            {
                s_Pending.Add(behaviour);
            }
        }

        internal static void EndDefer(bool byExecutionOrder)
        {
            if (--s_DeferDepth > 0)
            {
                return;
            }

            var pending = new List<MonoBehaviour>(s_Pending);
            s_Pending.Clear();
            if (byExecutionOrder)
            {
                pending.Sort(Compare);
            }

            foreach (MonoBehaviour behaviour in pending)
            {
                behaviour.RefreshState();
            }
        }

        internal static void RunAtEndOfFrame(Action action) => s_EndOfFrame.Add(action);

        internal static void AddCoroutine(Coroutine routine) => s_Coroutines.Add(routine);

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
        {
            s_Invokes.Add(new PendingInvoke { Target = target, Method = method, Due = Time.timeAsDouble + delay, Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour target, string method)
        {
            s_Invokes.RemoveAll(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));
        }

        internal static bool IsInvoking(MonoBehaviour target, string method)
        {
            return s_Invokes.Exists(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            s_DestroyQueue.Add(new KeyValuePair<Object, double>(obj, delay <= 0f ? double.NegativeInfinity : Time.timeAsDouble + delay));
        }

        internal static void Step()
        {
            if (InStep)
            {
                throw new InvalidOperationException("UnityHost.Step cannot run inside a frame.");
            }

            InStep = true;
            try
            {
                Context.Install();
                Time.Advance();
                Input.NextFrame();
                Context.RunPending();
                SceneManager.RunAsyncLoads();
                CallStarts();
                while (Time.TakeFixedStep())
                {
                    CallEach(b => b.m_FixedUpdate);
                    RunCoroutines(Phase.FixedUpdate);
                }

                CallStarts();
                CallEach(b => b.m_Update);
                RunCoroutines(Phase.Update);
                RunInvokes();
                CallEach(b => b.m_LateUpdate);
                RunCoroutines(Phase.EndOfFrame);
                RunDestroyQueue();
                RunEndOfFrameActions();
                if (UnityHost.QuitRequested && !s_QuitSent)
                {
                    s_QuitSent = true;
                    Broadcast("OnApplicationQuit");
                    Application.RaiseQuitting();
                }
            }
            finally
            {
                InStep = false;
            }
        }

        internal static void Broadcast(string message, object arg = null)
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (!behaviour.m_Destroyed && behaviour.m_Awoken)
                {
                    Messages.Send(behaviour, message, arg);
                }
            }
        }

        private static void CallStarts()
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (behaviour.m_Live && !behaviour.m_Started && !behaviour.m_Destroyed)
                {
                    behaviour.m_Started = true;
                    Messages.Send(behaviour, "Start");
                }
            }
        }

        private static void CallEach(Func<MonoBehaviour, Action> message)
        {
            foreach (MonoBehaviour behaviour in s_Behaviours.ToArray())
            {
                if (!behaviour.m_Live || !behaviour.m_Started || behaviour.m_Destroyed)
                {
                    continue;
                }

                behaviour.BindFrameMessages();
                Action call = message(behaviour);
                if (call == null)
                {
                    continue;
                }

                try
                {
                    call();
                }
                catch (Exception e)
                {
                    Debug.LogException(Messages.Unwrap(e), behaviour);
                }
            }
        }

        private static void RunCoroutines(Phase phase)
        {
            foreach (Coroutine routine in s_Coroutines.ToArray())
            {
                if (!routine.m_Done && routine.IsReady(phase))
                {
                    routine.Advance();
                }
            }

            s_Coroutines.RemoveAll(r => r.m_Done);
        }

        private static void RunInvokes()
        {
            foreach (PendingInvoke invoke in s_Invokes.ToArray())
            {
                if (invoke.Due > Time.timeAsDouble || !s_Invokes.Contains(invoke))
                {
                    continue;
                }

                if (invoke.Repeat > 0f)
                {
                    invoke.Due += invoke.Repeat;
                }
                else
                {
                    s_Invokes.Remove(invoke);
                }

                if (!invoke.Target.m_Destroyed)
                {
                    Messages.Send(invoke.Target, invoke.Method);
                }
            }
        }

        private static void RunDestroyQueue()
        {
            var due = new List<Object>();
            for (int i = s_DestroyQueue.Count - 1; i >= 0; i--)
            {
                if (s_DestroyQueue[i].Value <= Time.timeAsDouble)
                {
                    due.Insert(0, s_DestroyQueue[i].Key);
                    s_DestroyQueue.RemoveAt(i);
                }
            }

            foreach (Object obj in due)
            {
                DestroyNow(obj);
            }
        }

        private static void RunEndOfFrameActions()
        {
            Action[] actions = s_EndOfFrame.ToArray();
            s_EndOfFrame.Clear();
            foreach (Action action in actions)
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

        internal static void DestroyNow(Object obj)
        {
            if (obj is not null && !obj.m_Destroyed && !obj.m_Dying)
            {
                obj.m_Dying = true;
                obj.DestroyCore();
            }
        }

        internal static void ResetScenes()
        {
            LoadedScenes.Clear();
            ActiveScene = new SceneState("Untitled", -1);
            LoadedScenes.Add(ActiveScene);
            DontDestroyScene = new SceneState("DontDestroyOnLoad", -1);
            LoadTarget = null;
        }

        internal static void Reset()
        {
            var scenes = new List<SceneState>(LoadedScenes) { DontDestroyScene };
            foreach (SceneState scene in scenes)
            {
                foreach (GameObject root in scene.Roots.ToArray())
                {
                    DestroyNow(root);
                }
            }

            foreach (Object obj in LiveSnapshot())
            {
                DestroyNow(obj);
            }

            lock (Live)
            {
                Live.Clear();
            }

            s_Behaviours.Clear();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_DestroyQueue.Clear();
            s_EndOfFrame.Clear();
            s_Pending.Clear();
            s_DeferDepth = 0;
            s_QuitSent = false;
            ResetScenes();
            SceneManager.ResetLoads();
            Time.Reset();
            Input.Reset();
            PlayerPrefs.ClearCache();
            Resources.ClearCache();
            Context = new UnitySynchronizationContext();
            Context.Install();
        }
    }
}
