/// <summary>
/// What a hotspot does, NavigationPath being the default zero.
/// </summary>
public enum TaltelioHotspotInteractionType
{
    NavigationPath = 0,
    ScentProp
}
