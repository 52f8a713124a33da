// Stand-in for UnityEngine's Font (Unity does not run here): a named font with no glyphs.
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public bool dynamic => true;
        public int fontSize { get; set; }
        public Material material { get; set; }
        public string[] fontNames { get; set; } = new string[0];

        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return new Font(fontname) { fontSize = size, fontNames = new[] { fontname } };
        }

        public static string[] GetOSInstalledFontNames()
        {
            return new string[0];
        }
    }
}
