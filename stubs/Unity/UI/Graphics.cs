// Stand-in for UnityEngine's Graphics (Unity does not run here): nothing is drawn, so a blit copies nothing.
namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }
}
