// Stand-in for UnityEngine's TextAsset (Unity does not run here): text or bytes loaded from the Resources folder.
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset()
            : this(string.Empty)
        {
        }

        public TextAsset(string text) => m_Bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);

        internal TextAsset(byte[] bytes) => m_Bytes = bytes ?? new byte[0];

        public string text => Encoding.UTF8.GetString(m_Bytes);

        public byte[] bytes => (byte[])m_Bytes.Clone();

        public long dataSize => m_Bytes.Length;

        public override string ToString() => text;
    }
}
