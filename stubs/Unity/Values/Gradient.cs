// Stand-in for UnityEngine's Gradient and its keys (Unity does not run here).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Gradient keeps its colour and alpha keys sorted by time and blends each channel linearly
    /// between neighbouring keys. PerceptualBlend takes the same linear path as Blend here, whereas
    /// Unity blends that mode in a perceptual colour space.
    /// </summary>
    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys =
        {
            new GradientColorKey(Color.white, 0f),
            new GradientColorKey(Color.white, 1f)
        };

        private GradientAlphaKey[] m_AlphaKeys =
        {
            new GradientAlphaKey(1f, 0f),
            new GradientAlphaKey(1f, 1f)
        };

        public GradientMode mode { get; set; } = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])m_ColorKeys.Clone(); }
            set { m_ColorKeys = Sorted(value ?? Array.Empty<GradientColorKey>(), k => k.time); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])m_AlphaKeys.Clone(); }
            set { m_AlphaKeys = Sorted(value ?? Array.Empty<GradientAlphaKey>(), k => k.time); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                int i = Segment(m_ColorKeys.Length, k => m_ColorKeys[k].time, time, out float t);
                c = i + 1 < m_ColorKeys.Length ? Color.LerpUnclamped(m_ColorKeys[i].color, m_ColorKeys[i + 1].color, t) : m_ColorKeys[i].color;
            }
            float a = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                int i = Segment(m_AlphaKeys.Length, k => m_AlphaKeys[k].time, time, out float t);
                a = i + 1 < m_AlphaKeys.Length ? Mathf.LerpUnclamped(m_AlphaKeys[i].alpha, m_AlphaKeys[i + 1].alpha, t) : m_AlphaKeys[i].alpha;
            }
            c.a = a;
            return c;
        }

        // Index of the key at or before time, and the blend factor towards the next key (0 in Fixed mode).
        private int Segment(int count, Func<int, float> timeAt, float time, out float t)
        {
            t = 0f;
            if (time <= timeAt(0))
            {
                return 0;
            }
            for (int i = 0; i < count - 1; i++)
            {
                float t0 = timeAt(i);
                float t1 = timeAt(i + 1);
                if (time <= t1)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return time < t1 ? i : i + 1;
                    }
                    t = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
                    return i;
                }
            }
            return count - 1;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            T[] copy = (T[])keys.Clone();
            Array.Sort(copy, (a, b) => time(a).CompareTo(time(b)));
            return copy;
        }
    }
}
