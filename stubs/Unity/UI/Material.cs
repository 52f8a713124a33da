// Stand-in for UnityEngine's Material and Shader (Unity does not run here): named properties kept in memory.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private Shader(string name)
        {
            this.name = name;
        }

        // No shaders are compiled here; any name answers with a shader of that name.
        public static Shader Find(string name)
        {
            return string.IsNullOrEmpty(name) ? null : new Shader(name);
        }

        public static int PropertyToID(string name)
        {
            return Material.PropertyId(name);
        }
    }

    public class Material : Object
    {
        private static readonly List<string> s_PropertyNames = new List<string>();
        private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (KeyValuePair<string, object> pair in source.m_Values)
            {
                m_Values[pair.Key] = pair.Value;
            }
            m_Keywords.UnionWith(source.m_Keywords);
        }

        internal static int PropertyId(string name)
        {
            lock (s_PropertyNames)
            {
                int index = s_PropertyNames.IndexOf(name);
                if (index < 0)
                {
                    s_PropertyNames.Add(name);
                    index = s_PropertyNames.Count - 1;
                }
                return index;
            }
        }

        private static string NameOf(int id)
        {
            lock (s_PropertyNames)
            {
                return id >= 0 && id < s_PropertyNames.Count ? s_PropertyNames[id] : "#" + id;
            }
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public string[] shaderKeywords
        {
            get { return new List<string>(m_Keywords).ToArray(); }
            set { m_Keywords.Clear(); m_Keywords.UnionWith(value ?? new string[0]); }
        }

        /// <summary>
        /// True only once a value has been set on this material. Unity's HasProperty asks whether
        /// the shader declares the property, whether it was set or not.
        /// </summary>
        public bool HasProperty(string name) { return m_Values.ContainsKey(name); }
        public bool HasProperty(int nameID) { return HasProperty(NameOf(nameID)); }

        /// <summary>
        /// A property never set, or set as another type, gives the fixed fallback passed in by each
        /// getter. Unity returns the default value the shader declares.
        /// </summary>
        private T Get<T>(string name, T fallback) { return m_Values.TryGetValue(name, out object v) && v is T t ? t : fallback; }

        public void SetColor(string name, Color value) { m_Values[name] = value; }
        public void SetColor(int nameID, Color value) { SetColor(NameOf(nameID), value); }
        public Color GetColor(string name) { return Get(name, Color.white); }
        public Color GetColor(int nameID) { return GetColor(NameOf(nameID)); }
        public void SetFloat(string name, float value) { m_Values[name] = value; }
        public void SetFloat(int nameID, float value) { SetFloat(NameOf(nameID), value); }
        public float GetFloat(string name) { return Get(name, 0f); }
        public float GetFloat(int nameID) { return GetFloat(NameOf(nameID)); }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public void SetVector(string name, Vector4 value) { m_Values[name] = value; }
        public void SetVector(int nameID, Vector4 value) { SetVector(NameOf(nameID), value); }
        public Vector4 GetVector(string name) { return Get(name, Vector4.zero); }
        public void SetTexture(string name, Texture value) { m_Values[name] = value; }
        public void SetTexture(int nameID, Texture value) { SetTexture(NameOf(nameID), value); }
        public Texture GetTexture(string name) { return Get<Texture>(name, null); }
        public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }
    }
}
