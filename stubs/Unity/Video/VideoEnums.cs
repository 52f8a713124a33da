// Stand-in for UnityEngine.Video's enums: VideoSource, VideoRenderMode, VideoAudioOutputMode, VideoTimeReference.
namespace UnityEngine.Video
{
    public enum VideoSource
    {
        VideoClip,
        Url
    }

    public enum VideoRenderMode
    {
        CameraFarPlane,
        CameraNearPlane,
        RenderTexture,
        MaterialOverride,
        APIOnly
    }

    public enum VideoAudioOutputMode
    {
        None,
        AudioSource,
        Direct,
        APIOnly
    }

    public enum VideoTimeReference
    {
        Freerun,
        InternalTime,
        ExternalTime
    }
}
