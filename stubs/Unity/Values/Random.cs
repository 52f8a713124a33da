// Stand-in for UnityEngine's Random (Unity does not run here): a xorshift128 generator with Unity's ranges.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A static xorshift128 generator seeded from Environment.TickCount, with a lock around every
    /// step. It has no state property, so unlike Unity the generator's state cannot be saved and
    /// restored, only reseeded through InitState.
    /// </summary>
    public static class Random
    {
        private static uint s0;
        private static uint s1;
        private static uint s2;
        private static uint s3;
        private static readonly object Gate = new object();

        static Random()
        {
            InitState(Environment.TickCount);
        }

        public static void InitState(int seed)
        {
            lock (Gate)
            {
                // Spread the seed over the four words with a linear congruential step.
                uint s = (uint)seed;
                s0 = s;
                s1 = s = s * 1812433253u + 1u;
                s2 = s = s * 1812433253u + 1u;
                s3 = s * 1812433253u + 1u;
                if ((s0 | s1 | s2 | s3) == 0)
                {
                    s3 = 1;
                }
            }
        }

        private static uint NextUInt()
        {
            lock (Gate)
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        // In [0, 1], both ends included, as Unity's Random.value.
        public static float value => (NextUInt() & 0x7FFFFF) / (float)0x7FFFFF;

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + (maxInclusive - minInclusive) * value;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive)
            {
                return minInclusive;
            }
            long span = (long)maxExclusive - minInclusive;
            long offset = (long)(NextUInt() % (ulong)Math.Abs(span));
            return (int)(span > 0 ? minInclusive + offset : minInclusive - offset);
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = Range(0f, Mathf.PI * 2f);
                float radius = (float)Math.Sqrt(value);
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = Range(0f, Mathf.PI * 2f);
                float r = (float)Math.Sqrt(1f - z * z);
                return new Vector3(r * (float)Math.Cos(angle), r * (float)Math.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);

        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));

        public static Color ColorHSV()
        {
            return Color.HSVToRGB(value, value, value, false);
        }

        public static Color ColorHSV(float hueMin, float hueMax, float saturationMin = 0f, float saturationMax = 1f, float valueMin = 0f, float valueMax = 1f)
        {
            return Color.HSVToRGB(Range(hueMin, hueMax), Range(saturationMin, saturationMax), Range(valueMin, valueMax), false);
        }
    }
}
