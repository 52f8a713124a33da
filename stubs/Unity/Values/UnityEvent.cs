// Stand-in for UnityEngine.Events' UnityAction and UnityEvent (Unity does not run here): runtime listeners, and persistent calls
// (a target and a parameterless method, as a scene or prefab sets them up) that Instantiate copies onto the clone.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Invoke runs persistent calls first, found by method name through reflection on the target,
    /// then runtime listeners. Persistent calls here carry no argument and no UnityEventCallState,
    /// so there is no SetPersistentListenerState and every call with a non-null target runs.
    /// </summary>
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> m_Listeners = new List<Delegate>();
        private List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        [Serializable]
        private sealed class PersistentCall
        {
            public Object target;
            public string methodName;
        }

        internal void AddPersistentCall(Object target, string methodName)
        {
            m_PersistentCalls.Add(new PersistentCall { target = target, methodName = methodName });
        }

        protected void AddDelegate(Delegate listener)
        {
            if (listener != null)
            {
                m_Listeners.Add(listener);
            }
        }

        // Removes every registration of that delegate, as Unity does.
        protected void RemoveDelegate(Delegate listener)
        {
            if (listener != null)
            {
                m_Listeners.RemoveAll(d => d.Equals(listener));
            }
        }

        public void RemoveAllListeners()
        {
            m_Listeners.Clear();
        }

        public int GetPersistentEventCount()
        {
            return m_PersistentCalls.Count;
        }

        public string GetPersistentMethodName(int index)
        {
            return m_PersistentCalls[index].methodName;
        }

        public Object GetPersistentTarget(int index)
        {
            return m_PersistentCalls[index].target;
        }

        // Calls the persistent calls, then the listeners registered when Invoke started, in order; a listener removed meanwhile is skipped.
        protected void InvokeEach(Action<Delegate> call)
        {
            foreach (PersistentCall persistent in m_PersistentCalls.ToArray())
            {
                if (persistent.target != null)
                {
                    persistent.target.GetType().GetMethod(persistent.methodName, Type.EmptyTypes)?.Invoke(persistent.target, null);
                }
            }

            Delegate[] snapshot = m_Listeners.ToArray();
            foreach (Delegate listener in snapshot)
            {
                if (m_Listeners.Contains(listener))
                {
                    call(listener);
                }
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddDelegate(call); }
        public void RemoveListener(UnityAction call) { RemoveDelegate(call); }
        public void Invoke() { InvokeEach(d => ((UnityAction)d)()); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0> call) { RemoveDelegate(call); }
        public void Invoke(T0 arg0) { InvokeEach(d => ((UnityAction<T0>)d)(arg0)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { RemoveDelegate(call); }
        public void Invoke(T0 arg0, T1 arg1) { InvokeEach(d => ((UnityAction<T0, T1>)d)(arg0, arg1)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1, T2> call) { RemoveDelegate(call); }
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { InvokeEach(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) { AddDelegate(call); }
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) { RemoveDelegate(call); }
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) { InvokeEach(d => ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3)); }
    }
}

namespace UnityEditor.Events
{
    public static class UnityEventTools
    {
        // What the inspector does when a method is picked for an event: a persistent call on the target, saved with the scene or prefab.
        public static void AddPersistentListener(UnityEngine.Events.UnityEvent unityEvent, UnityEngine.Events.UnityAction call)
        {
            unityEvent.AddPersistentCall((UnityEngine.Object)call.Target, call.Method.Name);
        }
    }
}
