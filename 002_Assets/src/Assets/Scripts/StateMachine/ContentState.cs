/// <summary>
/// Whether new content is waiting to be shown or not.
/// </summary>
public enum ContentState
{
    NothingNew,
    NewContentPending
}
