// Stand-in helper for text measuring (Unity lays out glyphs; here sizes are estimated from text length and font size).
using System;
using System.Text.RegularExpressions;

namespace UnityEngine.UI
{
    internal static class TextEstimate
    {
        private static readonly Regex Tags = new Regex("<[^<>]*>", RegexOptions.Compiled);

        public static string Visible(string text, bool richText)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return richText ? Tags.Replace(text, string.Empty) : text;
        }

        // Width: longest line x fontSize x 0.5; height: lines x fontSize x 1.2 (lines wrapped at wrapWidth when it is > 0).
        public static Vector2 Size(string text, bool richText, float fontSize, float wrapWidth, float lineSpacingEm = 0f)
        {
            string visible = Visible(text, richText);
            if (visible.Length == 0)
            {
                return Vector2.zero;
            }
            float charWidth = fontSize * 0.5f;
            // With fontSize 20 and wrapWidth 100, perLine is 10, so a 25-character line counts as
            // 3 lines.
            int perLine = wrapWidth > 0f ? Math.Max(1, (int)(wrapWidth / charWidth)) : int.MaxValue;
            int longest = 0;
            int lines = 0;
            foreach (string line in visible.Split('\n'))
            {
                int length = line.TrimEnd('\r').Length;
                int wrapped = length == 0 ? 1 : (length + perLine - 1) / perLine;
                lines += wrapped;
                longest = Math.Max(longest, Math.Min(length, perLine));
            }
            float lineHeight = fontSize * (1.2f + lineSpacingEm);
            return new Vector2(longest * charWidth, lines * lineHeight);
        }
    }
}
