// Stand-in for UnityEngine's MonoBehaviour (Unity does not run here): lifecycle messages, coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        internal bool m_Awoken;
        internal bool m_Live;
        internal bool m_Started;
        internal Action m_Update;
        internal Action m_LateUpdate;
        internal Action m_FixedUpdate;
        private bool m_Bound;

        // Awake once the object is active (unless a scene load or clone defers it); OnEnable/OnDisable as the state flips.
        internal override void RefreshState()
        {
            if (m_Destroyed || m_GameObject is null)
            {
                return;
            }

            bool active = m_GameObject.activeInHierarchy;
            if (!m_Awoken)
            {
                if (!active)
                {
                    return;
                }

                if (PlayerLoop.Deferring)
                {
                    PlayerLoop.AddPending(this);
                    return;
                }

                m_Awoken = true;
                Messages.Send(this, "Awake");
                if (m_Destroyed)
                {
                    return;
                }

                active = m_GameObject.activeInHierarchy;
            }

            if (!active)
            {
                StopAllCoroutines();
            }

            bool live = active && m_Enabled;
            if (live != m_Live)
            {
                m_Live = live;
                Messages.Send(this, live ? "OnEnable" : "OnDisable");
            }
        }

        internal void BindFrameMessages()
        {
            if (m_Bound)
            {
                return;
            }

            m_Bound = true;
            m_Update = Messages.Bind(this, "Update");
            m_LateUpdate = Messages.Bind(this, "LateUpdate");
            m_FixedUpdate = Messages.Bind(this, "FixedUpdate");
        }

        internal override void DestroyCore()
        {
            if (m_Live)
            {
                m_Live = false;
                Messages.Send(this, "OnDisable");
            }

            if (m_Awoken)
            {
                Messages.Send(this, "OnDestroy");
            }

            StopAllCoroutines();
            PlayerLoop.RemoveBehaviour(this);
            base.DestroyCore();
        }

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine) => StartCoroutineCore(routine, null);

        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo method = Messages.Find(GetType(), methodName);
            if (method == null || !typeof(IEnumerator).IsAssignableFrom(method.ReturnType))
            {
                Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
                return null;
            }

            var routine = (IEnumerator)method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value });
            return StartCoroutineCore(routine, methodName);
        }

        private Coroutine StartCoroutineCore(IEnumerator routine, string methodName)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (m_Destroyed || m_GameObject is null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }

            var coroutine = new Coroutine(this, routine, methodName);
            m_Coroutines.Add(coroutine);
            PlayerLoop.AddCoroutine(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();

        public void StopCoroutine(IEnumerator routine) => m_Coroutines.Find(c => ReferenceEquals(c.m_Root, routine))?.Stop();

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine coroutine in m_Coroutines.ToArray())
            {
                if (coroutine.m_MethodName == methodName)
                {
                    coroutine.Stop();
                }
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine coroutine in m_Coroutines.ToArray())
            {
                coroutine.Stop();
            }
        }

        public void Invoke(string methodName, float time) => InvokeRepeatingCore(methodName, time, 0f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 0.00001f)
            {
                throw new UnityException("Invoke repeat rate has to be larger than 0.00001F");
            }

            InvokeRepeatingCore(methodName, time, repeatRate);
        }

        private void InvokeRepeatingCore(string methodName, float time, float repeatRate)
        {
            if (Messages.Find(GetType(), methodName) == null)
            {
                Debug.LogError("Trying to Invoke method: " + GetType().Name + "." + methodName + " couldn't be called.");
                return;
            }

            PlayerLoop.AddInvoke(this, methodName, time, repeatRate);
        }

        public void CancelInvoke() => PlayerLoop.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => PlayerLoop.CancelInvokes(this, methodName ?? string.Empty);

        public bool IsInvoking() => PlayerLoop.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => PlayerLoop.IsInvoking(this, methodName ?? string.Empty);
    }
}
