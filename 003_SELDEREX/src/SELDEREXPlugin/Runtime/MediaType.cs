namespace SELDEREX
{
    /// <summary>Kind of media an OMD scene plays scents against.</summary>
    public enum MediaType
    {
        Video,
        Audio,
    }
}
