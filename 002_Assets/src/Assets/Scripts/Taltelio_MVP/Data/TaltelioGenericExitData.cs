/*
 * Holds the inspector-authored settings for one exit out of a room: whether it is enabled, whether
 * it leads to a destination room id or back to the previous room, the scent profile and trail
 * strength it gives off, whether it can be the correct path, and its penalty. The fields are
 * private and serialized, and the class exposes only getters, so nothing here changes the data
 * after Unity deserializes it.
 */
using System;
using UnityEngine;

[Serializable]
public class TaltelioGenericExitData
{
    [SerializeField] private bool enabled;
    [SerializeField] private bool returnToPreviousRoom;
    [SerializeField] private string internalLabel;
    [SerializeField] private string destinationRoomId;
    [SerializeField] private string scentProfileId;
    [SerializeField, Range(0f, 1f)] private float trailStrength;
    [SerializeField] private bool useIntensityOverride;
    [SerializeField, Range(0f, 1f)] private float intensityOverride = 0.75f;
    [SerializeField] private bool canBeCorrectPath;
    [SerializeField] private TaltelioPenaltyType penaltyType;
    [SerializeField] private string optionalPenaltyId;
    [SerializeField, TextArea(2, 4)] private string authorNotes;

    public bool Enabled { get { return enabled; } }
    public bool ReturnToPreviousRoom { get { return returnToPreviousRoom; } }
    public string InternalLabel { get { return internalLabel; } }
    public string DestinationRoomId { get { return destinationRoomId; } }
    public string ScentProfileId { get { return scentProfileId; } }
    public float TrailStrength { get { return trailStrength; } }
    public bool UseIntensityOverride { get { return useIntensityOverride; } }
    public float IntensityOverride { get { return intensityOverride; } }
    public bool CanBeCorrectPath { get { return canBeCorrectPath; } }
    public TaltelioPenaltyType PenaltyType { get { return penaltyType; } }
    public string OptionalPenaltyId { get { return optionalPenaltyId; } }
    public string AuthorNotes { get { return authorNotes; } }

    /// <summary>
    /// Returns the override unchanged when it is enabled. Otherwise it scales the caller's fallback
    /// by trail strength and clamps the result to 0-1. For example, fallback 0.8 at strength 0.5
    /// gives 0.4, and fallback 2 at strength 0.75 gives 1.
    /// </summary>
    public float ResolveIntensity(float fallbackIntensity)
    {
        return useIntensityOverride ? intensityOverride : Mathf.Clamp01(fallbackIntensity * trailStrength);
    }
}
