// Stand-in for UnityEngine's Camera (Unity does not run here): settings only; Camera.main is the enabled camera tagged MainCamera.
namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
        Color = 2,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                {
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// pixelWidth, pixelHeight and aspect are taken from the whole screen here, ignoring rect;
        /// in Unity they follow the camera's viewport.
        /// </summary>
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
    }
}
