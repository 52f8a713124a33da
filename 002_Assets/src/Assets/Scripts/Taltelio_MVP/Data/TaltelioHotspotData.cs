/*
 * Holds the inspector-authored settings for one clickable hotspot on a room's screen: its id, the
 * rectangle it covers, how it is interacted with and where it leads. It also holds the scent and
 * trail strength the hotspot emits, whether it can be the correct path or the final hideout, its
 * penalty and how it is drawn. The fields are private and serialized behind read-only getters, so
 * the data stays fixed once Unity deserializes it.
 */
using System;
using UnityEngine;

[Serializable]
public class TaltelioHotspotData
{
    [SerializeField] private string hotspotId;
    [SerializeField] private string internalLabel;
    /// <summary>
    /// The default rectangle starts at 0.4, 0.4 and is 0.2 wide and high, so it covers the 0.4-0.6
    /// band on both axes of a 0-1 space.
    /// </summary>
    [SerializeField] private Rect normalizedScreenRegion = new Rect(0.4f, 0.4f, 0.2f, 0.2f);
    [SerializeField] private TaltelioHotspotInteractionType interactionType;
    [SerializeField] private string destinationRoomId;
    [SerializeField] private string scentProfileId;
    [SerializeField, Range(0f, 1f)] private float trailStrength;
    [SerializeField] private bool useIntensityOverride;
    /// <summary>
    /// This value is read only when useIntensityOverride is set, and the Range attribute limits
    /// inspector input only.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float intensityOverride = 0.75f;
    [SerializeField] private bool canBeCorrectPath;
    [SerializeField] private TaltelioHotspotDirection direction;
    [SerializeField] private TaltelioHotspotVisualStyle visualStyle;
    [SerializeField] private bool isFinalHideoutCandidate;
    [SerializeField] private TaltelioPenaltyType penaltyType;
    [SerializeField] private string optionalPenaltyId;
    [SerializeField] private bool debugRevealAnswerOnly;
    [Tooltip("Player-facing text should stay empty for MVP unless it is answer-neutral.")]
    [SerializeField] private string playerFacingLabel;
    [SerializeField, TextArea(2, 4)] private string authorNotes;

    public string HotspotId { get { return hotspotId; } }
    public string InternalLabel { get { return internalLabel; } }
    public Rect NormalizedScreenRegion { get { return normalizedScreenRegion; } }
    public TaltelioHotspotInteractionType InteractionType { get { return interactionType; } }
    public string DestinationRoomId { get { return destinationRoomId; } }
    public string ScentProfileId { get { return scentProfileId; } }
    public float TrailStrength { get { return trailStrength; } }
    public bool UseIntensityOverride { get { return useIntensityOverride; } }
    public float IntensityOverride { get { return intensityOverride; } }
    public bool CanBeCorrectPath { get { return canBeCorrectPath; } }
    public TaltelioHotspotDirection Direction { get { return direction; } }
    public TaltelioHotspotVisualStyle VisualStyle { get { return visualStyle; } }
    public bool IsFinalHideoutCandidate { get { return isFinalHideoutCandidate; } }
    public TaltelioPenaltyType PenaltyType { get { return penaltyType; } }
    public string OptionalPenaltyId { get { return optionalPenaltyId; } }
    public bool DebugRevealAnswerOnly { get { return debugRevealAnswerOnly; } }
    public string PlayerFacingLabel { get { return playerFacingLabel; } }
    public string AuthorNotes { get { return authorNotes; } }

    /// <summary>
    /// Follows the same rule as the exit data: the override when it is enabled, else the fallback
    /// times trail strength clamped to 0-1. For example, 0.6 at strength 0.5 gives 0.3.
    /// </summary>
    public float ResolveIntensity(float fallbackIntensity)
    {
        return useIntensityOverride ? intensityOverride : Mathf.Clamp01(fallbackIntensity * trailStrength);
    }
}
