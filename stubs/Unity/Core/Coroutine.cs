// Stand-in for UnityEngine's Coroutine (Unity does not run here): an IEnumerator stack resumed by the player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly string m_MethodName;
        internal bool m_Done;
        private readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        private object m_Wait;
        private int m_WaitFrame;
        private double m_ResumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator root, string methodName)
        {
            m_Owner = owner;
            m_Root = root;
            m_MethodName = methodName;
            m_Stack.Push(root);
        }

        // Null and unknown yields wait one frame; nested IEnumerators (incl. CustomYieldInstruction) run inside this one.
        internal bool IsReady(PlayerLoop.Phase phase)
        {
            if (m_Wait is WaitForEndOfFrame)
            {
                return phase == PlayerLoop.Phase.EndOfFrame;
            }

            if (m_Wait is WaitForFixedUpdate)
            {
                return phase == PlayerLoop.Phase.FixedUpdate && Time.frameCount > m_WaitFrame;
            }

            if (phase != PlayerLoop.Phase.Update || Time.frameCount <= m_WaitFrame)
            {
                return false;
            }

            switch (m_Wait)
            {
                case WaitForSeconds _:
                    return Time.timeAsDouble >= m_ResumeTime;
                case Coroutine other:
                    return other.m_Done;
                case AsyncOperation operation:
                    return operation.isDone;
                default:
                    return true;
            }
        }

        internal void Advance()
        {
            while (!m_Done)
            {
                IEnumerator top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_Owner);
                    Stop();
                    return;
                }

                if (m_Done)
                {
                    return;
                }

                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0)
                    {
                        Stop();
                        return;
                    }

                    continue;
                }

                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    m_Stack.Push(nested);
                    continue;
                }

                m_Wait = yielded;
                m_WaitFrame = Time.frameCount;
                if (yielded is WaitForSeconds seconds)
                {
                    m_ResumeTime = Time.timeAsDouble + seconds.m_Seconds;
                }

                return;
            }
        }

        internal void Stop()
        {
            m_Done = true;
            m_Owner?.m_Coroutines.Remove(this);
        }
    }
}
