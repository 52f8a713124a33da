/*
 * Holds one case's settings as a ScriptableObject asset edited in the Inspector. The fields are
 * private and serialized, and each is exposed through a read-only getter; the lists are handed out
 * as IReadOnlyList views of the same serialized lists.
 */
using System.Collections.Generic;
using UnityEngine;

// One Taltelio's Trail case: where it starts, the target scent to follow, its limits and the route to the hideout.
public class TaltelioCaseData : ScriptableObject
{
    [SerializeField] private string title;
    [SerializeField, TextArea(2, 6)] private string introText;
    [SerializeField] private TaltelioCutsceneData introCutscene;
    /// <summary>
    /// Room and scent references are string ids, matched against the ids the room and scent profile
    /// assets carry.
    /// </summary>
    [SerializeField] private string startRoomId;
    [SerializeField] private string targetScentProfileId;
    [Tooltip("0 or less: unlimited.")]
    [SerializeField] private int targetReminderLimit;
    [Tooltip("0 or less: unlimited.")]
    [SerializeField] private int sniffLimit;
    [Tooltip("0: the first mistake fails the case. Below 0: never fails.")]
    [SerializeField] private int mistakeLimit;
    [SerializeField] private bool useFixedRoute;
    /// <summary>
    /// Both route lists start empty rather than null on a newly created asset.
    /// </summary>
    [SerializeField] private List<string> fixedRouteRoomIds = new List<string>();
    [SerializeField] private List<string> finalRoomIds = new List<string>();

    public string Title { get { return title; } }
    public string IntroText { get { return introText; } }
    public TaltelioCutsceneData IntroCutscene { get { return introCutscene; } }
    public string StartRoomId { get { return startRoomId; } }
    public string TargetScentProfileId { get { return targetScentProfileId; } }
    public int TargetReminderLimit { get { return targetReminderLimit; } }
    public int SniffLimit { get { return sniffLimit; } }
    public int MistakeLimit { get { return mistakeLimit; } }
    public bool UseFixedRoute { get { return useFixedRoute; } }
    /// <summary>
    /// Callers can read but not add through these views; changes made to the asset still show
    /// through them.
    /// </summary>
    public IReadOnlyList<string> FixedRouteRoomIds { get { return fixedRouteRoomIds; } }
    public IReadOnlyList<string> FinalRoomIds { get { return finalRoomIds; } }
}
