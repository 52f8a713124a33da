// Stand-in for UnityEngine's LayerMask (Unity does not run here): Unity's built-in layer names only.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Wraps an int bit mask, but names added in a project's layer settings give -1 from
    /// NameToLayer and add no bit in GetMask, where Unity resolves them.
    /// </summary>
    [Serializable]
    public struct LayerMask
    {
        private static readonly string[] Names = BuildNames();

        private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        private static string[] BuildNames()
        {
            var names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        public static int NameToLayer(string layerName)
        {
            return Array.IndexOf(Names, layerName);
        }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < 32 ? Names[layer] ?? string.Empty : string.Empty;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }
}
