using UnityEngine;

namespace SELDEREX
{
    /// <summary>Converts odor intensities to the device's 0..255 byte.</summary>
    public static class OdorIntensityUtility
    {
        // An intensity already on the 0..255 scale.
        public static byte ByteScaleFloatToByte(float intensity)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(intensity), 0, 255);
        }

        // An intensity on the 0..1 scale.
        public static byte NormalizedToByte(float intensity)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(intensity * 255f), 0, 255);
        }
    }
}
