/// <summary>
/// Hotspot direction type; it declares no named values, only its default zero.
/// </summary>
public enum TaltelioHotspotDirection
{
}
