// Stand-in for TextMeshPro's TMP_FontAsset (Unity does not run here): a named asset with no glyph atlas.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public Font sourceFontFile;

        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            if (font == null)
            {
                return null;
            }
            TMP_FontAsset asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name;
            asset.sourceFontFile = font;
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Material" };
            return asset;
        }
    }
}
