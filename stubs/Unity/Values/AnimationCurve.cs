// Stand-in for UnityEngine's AnimationCurve and Keyframe (Unity does not run here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keyframe and AnimationCurve as in Unity, but keys carry no weighted tangents (weightedMode,
    /// inWeight, outWeight). The curve has no preWrapMode or postWrapMode, so Evaluate always
    /// clamps to the end keys outside their range, where Unity can loop or ping-pong.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
            : this(time, value, 0f, 0f)
        {
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] private List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public AnimationCurve()
        {
        }

        public Keyframe[] keys
        {
            get { return m_Keys.ToArray(); }
            set
            {
                m_Keys.Clear();
                if (value != null)
                {
                    m_Keys.AddRange(value);
                }
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Keys.Count;

        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value)
        {
            return AddKey(new Keyframe(time, value));
        }

        public int AddKey(Keyframe key)
        {
            if (m_Keys.Exists(k => k.time == key.time))
            {
                return -1;
            }
            int index = m_Keys.FindIndex(k => k.time > key.time);
            if (index < 0)
            {
                index = m_Keys.Count;
            }
            m_Keys.Insert(index, key);
            return index;
        }

        public int MoveKey(int index, Keyframe key)
        {
            m_Keys.RemoveAt(index);
            return AddKey(key);
        }

        public void RemoveKey(int index)
        {
            m_Keys.RemoveAt(index);
        }

        // Cubic Hermite between neighbouring keys using their tangents (straight lines for Linear curves); clamped outside.
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0)
            {
                return 0f;
            }
            Keyframe first = m_Keys[0];
            Keyframe last = m_Keys[m_Keys.Count - 1];
            if (time <= first.time)
            {
                return first.value;
            }
            if (time >= last.time)
            {
                return last.value;
            }
            int i = 0;
            while (m_Keys[i + 1].time < time)
            {
                i++;
            }
            Keyframe a = m_Keys[i];
            Keyframe b = m_Keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f)
            {
                return b.value;
            }
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent))
            {
                return a.value;
            }
            float t = (time - a.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * a.value + h10 * dt * a.outTangent + h01 * b.value + h11 * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));
        }
    }
}
