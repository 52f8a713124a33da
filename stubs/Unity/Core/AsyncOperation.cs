// Stand-in for UnityEngine's AsyncOperation (Unity does not run here): progress, isDone and the completed event.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;
        private volatile bool m_Done;
        private float m_Progress;

        public bool isDone => m_Done;

        public float progress => m_Done ? 1f : m_Progress;

        public int priority { get; set; }

        public bool allowSceneActivation { get; set; } = true;

        // A handler added after completion runs at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_Done)
                {
                    value?.Invoke(this);
                }
                else
                {
                    m_Completed += value;
                }
            }

            remove => m_Completed -= value;
        }

        internal void SetProgress(float value) => m_Progress = value;

        // Finishes the operation and raises completed (call on the loop thread).
        internal void Complete()
        {
            if (m_Done)
            {
                return;
            }

            m_Done = true;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            try
            {
                handlers?.Invoke(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
