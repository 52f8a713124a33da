/// <summary>
/// One page of the desktop assembly guide: copy plus the video resource it plays.
/// </summary>
public sealed class DesktopAssemblyGuideSlide
{
    public readonly string title;
    public readonly string subtitle;
    public readonly string body;
    public readonly string videoResource;

    public DesktopAssemblyGuideSlide(string title, string subtitle, string body, string videoResource)
    {
        this.title = title ?? string.Empty;
        this.subtitle = subtitle ?? string.Empty;
        this.body = body ?? string.Empty;
        this.videoResource = videoResource ?? string.Empty;
    }
}
