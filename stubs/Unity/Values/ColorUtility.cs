// Stand-in for UnityEngine's ColorUtility (Unity does not run here).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class ColorUtility
    {
        private static readonly Dictionary<string, string> Named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "red", "FF0000" }, { "cyan", "00FFFF" }, { "blue", "0000FF" }, { "darkblue", "0000A0" },
            { "lightblue", "ADD8E6" }, { "purple", "800080" }, { "yellow", "FFFF00" }, { "lime", "00FF00" },
            { "fuchsia", "FF00FF" }, { "white", "FFFFFF" }, { "silver", "C0C0C0" }, { "grey", "808080" },
            { "gray", "808080" }, { "black", "000000" }, { "orange", "FFA500" }, { "brown", "A52A2A" },
            { "maroon", "800000" }, { "green", "008000" }, { "olive", "808000" }, { "navy", "000080" },
            { "teal", "008080" }, { "aqua", "00FFFF" }, { "magenta", "FF00FF" },
        };

        // Accepts #RGB, #RGBA, #RRGGBB, #RRGGBBAA and the usual colour names.
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            if (string.IsNullOrEmpty(htmlString))
            {
                return false;
            }
            string hex;
            if (htmlString[0] == '#')
            {
                hex = htmlString.Substring(1);
            }
            else if (!Named.TryGetValue(htmlString, out hex))
            {
                return false;
            }
            if (hex.Length == 3 || hex.Length == 4)
            {
                var wide = new System.Text.StringBuilder();
                foreach (char ch in hex)
                {
                    wide.Append(ch).Append(ch);
                }
                hex = wide.ToString();
            }
            if (hex.Length != 6 && hex.Length != 8)
            {
                return false;
            }
            if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
            {
                return false;
            }
            if (hex.Length == 6)
            {
                value = (value << 8) | 0xFF;
            }
            color = new Color32((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2") + c.a.ToString("X2");
        }
    }
}
