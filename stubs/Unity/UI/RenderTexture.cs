// Stand-in for UnityEngine's RenderTexture (Unity does not run here): a render target that keeps its size and format; nothing is drawn.
namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7
    }

    public class RenderTexture : Texture
    {
        private bool m_Created;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderTexture(RenderTexture textureToCopy)
            : this(textureToCopy.width, textureToCopy.height, textureToCopy.depth, textureToCopy.format)
        {
        }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        /// <summary>
        /// Only marks the texture as created and always returns true. Unity allocates the render
        /// target here and can return false.
        /// </summary>
        public bool Create()
        {
            m_Created = true;
            return true;
        }

        public bool IsCreated()
        {
            return m_Created;
        }

        public void Release()
        {
            m_Created = false;
        }
    }
}
