/*
 * Describes one room as a ScriptableObject asset: private serialized fields edited in the
 * Inspector, each exposed through a read-only getter. The hotspot list is handed out as a
 * read-only view of the serialized list itself.
 */
using System.Collections.Generic;
using UnityEngine;

// One room of a case: its picture, the hotspots on it, the Left and Right exits, its sound and ambient scent.
public class TaltelioRoomData : ScriptableObject
{
    [SerializeField] private string roomId;
    [SerializeField] private string displayName;
    [SerializeField] private Sprite background;
    [SerializeField] private List<TaltelioHotspotData> hotspots = new List<TaltelioHotspotData>();
    /// <summary>
    /// Both exits are constructed at field initialization, so a new room always starts with two
    /// non-null exit objects.
    /// </summary>
    [SerializeField] private TaltelioGenericExitData leftExit = new TaltelioGenericExitData();
    [SerializeField] private TaltelioGenericExitData rightExit = new TaltelioGenericExitData();
    [SerializeField] private AudioClip roomAudioLoop;
    /// <summary>
    /// The Range attribute limits the slider to 0 to 1 in the Inspector; the default is full
    /// volume.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float roomAudioVolume = 1f;
    /// <summary>
    /// A string id, matched against a scent profile's id.
    /// </summary>
    [SerializeField] private string ambientScentProfileId;
    [SerializeField] private bool finalRoom;

    public string RoomId { get { return roomId; } }
    public string DisplayName { get { return displayName; } }
    public Sprite Background { get { return background; } }
    public IReadOnlyList<TaltelioHotspotData> Hotspots { get { return hotspots; } }
    public TaltelioGenericExitData LeftExit { get { return leftExit; } }
    public TaltelioGenericExitData RightExit { get { return rightExit; } }
    public AudioClip RoomAudioLoop { get { return roomAudioLoop; } }
    public float RoomAudioVolume { get { return roomAudioVolume; } }
    public string AmbientScentProfileId { get { return ambientScentProfileId; } }
    public bool FinalRoom { get { return finalRoom; } }
}
