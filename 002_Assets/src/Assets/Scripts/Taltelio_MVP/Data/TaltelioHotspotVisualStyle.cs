/// <summary>
/// How a hotspot is drawn, Standard being the default zero.
/// </summary>
public enum TaltelioHotspotVisualStyle
{
    Standard = 0,
    DebugOnlyAnswer
}
