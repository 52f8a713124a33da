/*
 * Runs a room-by-room scent-trail case. A case asset names a start room, and rooms and scent
 * profiles are looked up by trimmed, case-insensitive ID. Each room's hotspots and its left, right
 * and back zones can become the current selection, held as a PendingPath. Sniffing a selection
 * sends the scent profile's odor key through the odor catalog to the ConnectionManager. Committing
 * it counts mistakes, moves to the destination room, or ends the case with a terminal screen. In
 * gameplay view a focus reticle (the nose) is steered by mouse, drag or pinch, and the hotspot
 * under it becomes the selection each frame; debug view uses clickable hotspot buttons and a
 * Choose button instead.
 */
using System;
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Taltelio's Trail controller. It builds rooms and hotspots from a case asset,
/// draws the current room, and drives the scent device through odor key resolution.
/// Debug mode keeps the diagram controls.
/// </summary>
public sealed class TaltelioTrailRuntimeController : MonoBehaviour
{
    /// <summary>
    /// Exact GameObject name of the child Image that FindNavigationZoneIcon treats as a zone's
    /// icon; a child with any other name is not used as the icon.
    /// </summary>
    private const string NavigationZoneIconName = "Navigation Icon";

    [Header("Data")]
    [SerializeField]
    private TaltelioCaseData caseData;

    /// <summary>
    /// Rooms are resolved from this list by trimmed RoomId, ignoring case. Null entries and blank
    /// IDs are skipped, and a later entry whose ID repeats an earlier one is ignored.
    /// </summary>
    [SerializeField]
    private List<TaltelioRoomData> roomLibrary = new List<TaltelioRoomData>();

    /// <summary>
    /// Scent profiles are indexed by trimmed ScentProfileId with the same rules as the room list.
    /// The first profile with a given ID wins.
    /// </summary>
    [SerializeField]
    private List<TaltelioScentProfileData> scentProfileLibrary = new List<TaltelioScentProfileData>();

    /// <summary>
    /// When left empty, this is searched for in the scene (inactive objects included) in Awake. It
    /// is searched for again the first time a scent has to be played.
    /// </summary>
    [SerializeField]
    private OdorCatalogDatabase odorCatalog;

    [Header("UI")]
    [SerializeField]
    private Image roomBackgroundImage;

    [SerializeField]
    private RectTransform hotspotLayer;

    /// <summary>
    /// When no prefab is assigned, CreateRuntimeHotspotButton builds a plain Image, Button and
    /// TextMeshPro label at runtime instead.
    /// </summary>
    [SerializeField]
    private Button hotspotButtonPrefab;

    /// <summary>
    /// The back, left and right buttons are stretched into edge zones by ApplyNavigationZoneLayout.
    /// Their onClick listeners are cleared on each redraw, and input reaches them through the zone
    /// visual's callbacks instead.
    /// </summary>
    [SerializeField]
    private Button backButton;

    [SerializeField]
    private Button leftButton;

    [SerializeField]
    private Button rightButton;

    [SerializeField]
    private Button sniffButton;

    [SerializeField]
    private Button chooseButton;

    [SerializeField]
    private Button targetScentButton;

    [SerializeField]
    private Button restartButton;

    /// <summary>
    /// Mirrors showDebugHotspots. It is only shown when a menu start asked for debug mode, and
    /// changing it redraws the room through SetDebugHotspotVisibility.
    /// </summary>
    [SerializeField]
    private Toggle debugHotspotToggle;

    [SerializeField]
    private TMP_Text titleText;

    [SerializeField]
    private TMP_Text introText;

    [SerializeField]
    private TMP_Text selectedPathText;

    [SerializeField]
    private TMP_Text statusText;

    /// <summary>
    /// Only shown in debug view. Gameplay view shows mistakes through the escape meter instead.
    /// </summary>
    [SerializeField]
    private TMP_Text counterText;

    [SerializeField]
    private TaltelioCutsceneDirector cutsceneDirector;

    [Header("Escape Meter")]
    [SerializeField]
    private GameObject escapeMeterRoot;

    [SerializeField]
    private Image escapeMeterFillImage;

    [SerializeField]
    private RectTransform escapeMeterHandleTransform;

    [SerializeField]
    private Image escapeMeterHandleImage;

    [Header("Terminal UI")]
    [SerializeField]
    private GameObject terminalPanel;

    [SerializeField]
    private TMP_Text terminalTitleText;

    [SerializeField]
    private TMP_Text terminalBodyText;

    [SerializeField]
    private Button terminalRestartButton;

    [Header("Audio")]
    [SerializeField]
    private AudioSource roomAudioSource;

    [SerializeField]
    private AudioSource sfxAudioSource;

    /// <summary>
    /// When this is empty and sniff sounds are enabled, a short tone generated at runtime is played
    /// instead.
    /// </summary>
    [SerializeField]
    private AudioClip sniffSoundEffect;

    [SerializeField]
    private AudioClip travelSoundEffect;

    [SerializeField]
    [Range(0f, 1f)]
    private float sniffSoundEffectVolume = 0.65f;

    [SerializeField]
    [Range(0f, 1f)]
    private float travelSoundEffectVolume = 0.55f;

    [SerializeField]
    private bool playRoomAudio = true;

    [SerializeField]
    private bool playSniffSoundEffect = true;

    [SerializeField]
    private bool playTravelSoundEffect = true;

    /// <summary>
    /// Main switch between debug view (visible, clickable hotspots, Choose button, counters) and
    /// gameplay view (invisible hotspots picked by the nose). Many branches below read it.
    /// </summary>
    [SerializeField]
    private bool showDebugHotspots;

    [Header("Playtest Behavior")]
    [SerializeField]
    private bool playScentOnSniff = true;

    /// <summary>
    /// PlayScentProfile returns this flag whenever the catalog, the device or the dispatch fails.
    /// That return decides whether the path still counts as sniffed and can be followed.
    /// </summary>
    [SerializeField]
    private bool allowNavigationWithoutDevice = true;

    /// <summary>
    /// Turning off preserveAspect makes the sprite fill the image rect. This keeps hotspot regions,
    /// which are normalized to that rect, on top of the drawn picture.
    /// </summary>
    [SerializeField]
    private bool stretchBackgroundForHotspotAlignment = true;

    /// <summary>
    /// Only matters in debug view. In gameplay view an unavailable back, left or right zone is
    /// always hidden.
    /// </summary>
    [SerializeField]
    private bool hideUnavailableGenericExits = true;

    /// <summary>
    /// When set, arriving in a room that IsFinalRoom accepts completes the case at once, without
    /// any further choice.
    /// </summary>
    [SerializeField]
    private bool completeWhenEnteringFinalRoom = true;

    [SerializeField]
    private bool playAmbientScentOnRoomEntry = true;

    [SerializeField]
    private bool playIntroCutsceneOnCaseStart = true;

    /// <summary>
    /// Off by default. The sniff limit is then only displayed, and never fails the case or disables
    /// the Sniff button.
    /// </summary>
    [SerializeField]
    private bool enforceSniffLimit;

    /// <summary>
    /// When false, Start only resets to a menu-ready state, and the case begins once
    /// StartGameFromMenu is called.
    /// </summary>
    [SerializeField]
    private bool startCaseOnStart = true;

    [Header("Gameplay View")]
    [SerializeField]
    private GameplayControlMode gameplayControlMode = GameplayControlMode.Auto;

    [SerializeField]
    [Range(1f, 4f)]
    private float gameplayDefaultZoom = 1.45f;

    [SerializeField]
    [Range(1f, 4f)]
    private float gameplayMinZoom = 1.0f;

    [SerializeField]
    [Range(1f, 4f)]
    private float gameplayMaxZoom = 2.8f;

    /// <summary>
    /// Each scroll unit adds this much zoom. For example, one wheel notch up from 1.45 gives 1.45 +
    /// 0.18 = 1.63, before the min/max clamp.
    /// </summary>
    [SerializeField]
    private float gameplayMouseWheelZoomSpeed = 0.18f;

    [SerializeField]
    private float gameplayPanSpeed = 1f;

    [SerializeField]
    private bool allowMousePanWithRightOrMiddleButton = true;

    [SerializeField]
    private GameObject focusReticleRoot;

    /// <summary>
    /// Setting either key to KeyCode.None turns that key off. The keypad Enter key always commits,
    /// whatever key is set here.
    /// </summary>
    [SerializeField]
    private KeyCode mouseFollowSniffKey = KeyCode.Space;

    [SerializeField]
    private KeyCode mouseFollowCommitKey = KeyCode.Return;

    [SerializeField]
    [Range(0.06f, 0.25f)]
    private float navigationSideZoneWidth = 0.12f;

    [SerializeField]
    [Range(0.08f, 0.28f)]
    private float navigationBackZoneHeight = 0.16f;

    [SerializeField]
    [Range(0.5f, 0.95f)]
    private float navigationSideZoneHeight = 0.72f;

    [SerializeField]
    [Tooltip("Optional manual cap for nose travel. Leave an axis at 0 to use the dynamic parent/icon edge limit.")]
    private Vector2 gameplayFocusMaxOffset = Vector2.zero;

    /// <summary>
    /// Screen-space margin kept between the nose reticle's edge and the edge of its parent rect
    /// when the nose offset is clamped.
    /// </summary>
    [SerializeField]
    [Min(0f)]
    private float gameplayFocusEdgePadding = 12f;

    [SerializeField]
    [Range(0.05f, 1f)]
    private float gameplayFocusDimAlpha = 0.5f;

    [SerializeField]
    [Range(0.05f, 1f)]
    private float gameplayFocusPathAlpha = 1f;

    /// <summary>
    /// A press that moves farther than this many pixels from where it started counts as a drag, not
    /// a tap or click. The value is also handed to each navigation zone visual.
    /// </summary>
    [SerializeField]
    private float tapCommitDragThresholdPixels = 18f;

    /// <summary>
    /// Keys are trimmed IDs compared without regard to case, so " Hall " and "hall" resolve to the
    /// same room.
    /// </summary>
    private readonly Dictionary<string, TaltelioRoomData> roomsById = new Dictionary<string, TaltelioRoomData>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, TaltelioScentProfileData> scentsById = new Dictionary<string, TaltelioScentProfileData>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Room IDs are pushed on each forward move and popped on Back. The top entry is the immediate
    /// previous room, which makes a path leading there a known return route.
    /// </summary>
    private readonly Stack<string> roomHistory = new Stack<string>();
    /// <summary>
    /// Hotspot buttons created for the current room. They are destroyed and the list is cleared on
    /// every redraw.
    /// </summary>
    private readonly List<Button> activeHotspotButtons = new List<Button>();
    /// <summary>
    /// Keys from BuildNavigationPathKey for paths whose sniff succeeded. They persist across rooms
    /// until BeginCase, so a path already sniffed does not need sniffing again.
    /// </summary>
    private readonly HashSet<string> unlockedNavigationPathKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private TaltelioRoomData currentRoom;
    /// <summary>
    /// Current selection, or null. In gameplay view it is rebuilt from the nose position every
    /// frame, except while a generic exit is selected.
    /// </summary>
    private PendingPath selectedPath;
    private bool caseComplete;
    private bool caseFailed;
    private bool waitingForIntroCutscene;
    private int sniffCount;
    private int mistakeCount;
    private int targetReminderCount;
    /// <summary>
    /// Incremented by each BeginCase. An intro cutscene callback that carries an older value is
    /// ignored.
    /// </summary>
    private int caseRunToken;
    private float currentGameplayZoom = 1f;
    /// <summary>
    /// Anchored position of the background image, always clamped to plus or minus the pan limit for
    /// the current zoom.
    /// </summary>
    private Vector2 gameplayPanOffset;
    /// <summary>
    /// Anchored position of the nose reticle inside its parent, clamped by GetGameplayFocusLimit.
    /// </summary>
    private Vector2 gameplayFocusOffset;
    private RectTransform focusReticleTransform;
    private Graphic[] focusReticleGraphics;
    private bool gameplayFocusOverNavigationHotspot;
    /// <summary>
    /// A counter rather than a flag, because enter and exit events from several zones can overlap.
    /// It never drops below zero and is reset on each room change.
    /// </summary>
    private int hoveredGenericNavigationZoneCount;
    /// <summary>
    /// Per-gesture state shared by the mouse and touch handlers. ResetGameplayViewTransform clears
    /// the press flags so a gesture cannot carry over into a new room.
    /// </summary>
    private bool pointerDownForPan;
    private bool pointerDraggedForPan;
    private bool pointerDownForGameplayClick;
    private bool gameplayClickDragged;
    private bool pointerDownForMouseSniff;
    private bool mouseSniffDragged;
    private Vector2 pointerLastPosition;
    private Vector2 pointerDownPosition;
    private Vector2 mouseSniffDownPosition;
    /// <summary>
    /// Finger distance from the previous pinch frame. Zero or less means no baseline has been taken
    /// yet.
    /// </summary>
    private float previousTouchDistance;
    /// <summary>
    /// Built on first use by GetGeneratedSniffPlaceholderClip and reused afterwards.
    /// </summary>
    private AudioClip generatedSniffPlaceholderClip;

    public TaltelioCaseData CaseData => caseData;
    public TaltelioRoomData CurrentRoom => currentRoom;
    public int SniffCount => sniffCount;
    public int MistakeCount => mistakeCount;
    public int TargetReminderCount => targetReminderCount;

    /// <summary>
    /// Scene references and audio sources are resolved first, so BindStaticButtons and later calls
    /// find the reticle, catalog and sources in place.
    /// </summary>
    private void Awake()
    {
        ResolveSceneReferences();
        BindStaticButtons();
        RebuildLookups();
    }

    /// <summary>
    /// Nose input and per-frame focus selection run only during live gameplay, never in debug view,
    /// before a room exists, after the case ends, or while the intro plays.
    /// </summary>
    private void Update()
    {
        if (showDebugHotspots || currentRoom == null || caseComplete || caseFailed || waitingForIntroCutscene)
        {
            return;
        }

        HandleGameplayViewInput();
        RefreshFocusedPathSelection();
    }

    /// <summary>
    /// Either starts the assigned case at once or leaves the scene reset for a menu to call
    /// StartGameFromMenu.
    /// </summary>
    private void Start()
    {
        if (startCaseOnStart)
        {
            BeginCase(caseData);
        }
        else
        {
            PrepareForMainMenu();
        }
    }

    public void StartGameFromMenu()
    {
        StartGameFromMenu(false);
    }

    /// <summary>
    /// The debug flag and toggle are set before BeginCase, so the first room is drawn in the
    /// requested view.
    /// </summary>
    public void StartGameFromMenu(bool debugMode)
    {
        ConfigureDebugModeForMenuStart(debugMode);
        BeginCase(caseData);
    }

    /// <summary>
    /// Clears room, selection, history and end flags and hides the terminal and cutscene, without
    /// starting a case. Counters and unlocked path keys are reset by the next BeginCase.
    /// </summary>
    public void PrepareForMainMenu()
    {
        caseComplete = false;
        caseFailed = false;
        waitingForIntroCutscene = false;
        selectedPath = null;
        currentRoom = null;
        roomHistory.Clear();
        HideTerminalScreen();

        if (cutsceneDirector != null)
        {
            cutsceneDirector.StopAndHide();
        }

        ClearRoomView();
        SetDebugControlsVisible(false);
        SetStatus("Ready.");
    }

    /// <summary>
    /// The toggle is updated without notification, so it does not trigger SetDebugHotspotVisibility
    /// and its redraw before a room exists.
    /// </summary>
    private void ConfigureDebugModeForMenuStart(bool debugMode)
    {
        showDebugHotspots = debugMode;

        if (debugHotspotToggle != null)
        {
            debugHotspotToggle.SetIsOnWithoutNotify(debugMode);
        }

        SetDebugControlsVisible(debugMode);
    }

    private void SetDebugControlsVisible(bool visible)
    {
        if (debugHotspotToggle != null)
        {
            debugHotspotToggle.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// Resets all per-run state, rebuilds lookups so library edits are picked up, and then either
    /// plays the intro or enters the start room. A null case or a blank start ID ends with a status
    /// message and an empty view.
    /// </summary>
    public void BeginCase(TaltelioCaseData nextCaseData)
    {
        // The token is taken first, so an intro completion callback from any earlier run no longer
        // matches caseRunToken.
        int runToken = ++caseRunToken;
        caseData = nextCaseData;
        caseComplete = false;
        caseFailed = false;
        waitingForIntroCutscene = false;
        sniffCount = 0;
        mistakeCount = 0;
        targetReminderCount = 0;
        selectedPath = null;
        currentRoom = null;
        roomHistory.Clear();
        unlockedNavigationPathKeys.Clear();
        HideTerminalScreen();

        if (cutsceneDirector != null)
        {
            cutsceneDirector.StopAndHide();
        }

        RebuildLookups();

        if (caseData == null)
        {
            SetStatus("No Taltelio case assigned.");
            ClearRoomView();
            return;
        }

        SetIntro(caseData.IntroText);

        // Normalize turns null or whitespace into an empty string and trims everything else. A
        // start ID of "  " is therefore reported as missing.
        string startRoomId = Normalize(caseData.StartRoomId);
        if (string.IsNullOrEmpty(startRoomId))
        {
            SetStatus($"{caseData.name} has no start room ID.");
            ClearRoomView();
            return;
        }

        if (ShouldPlayIntroCutscene())
        {
            BeginIntroCutscene(runToken, startRoomId);
            return;
        }

        StartCaseRoom(startRoomId);
    }

    public void RestartCase()
    {
        BeginCase(caseData);
    }

    /// <summary>
    /// The intro plays only when the option is on, a director exists, and the case has an intro
    /// cutscene with at least one beat.
    /// </summary>
    private bool ShouldPlayIntroCutscene()
    {
        return playIntroCutsceneOnCaseStart
            && cutsceneDirector != null
            && caseData != null
            && caseData.IntroCutscene != null
            && caseData.IntroCutscene.HasBeats;
    }

    /// <summary>
    /// waitingForIntroCutscene stops Update and hides the reticle and escape meter. The room view
    /// stays empty until the completion callback enters the start room.
    /// </summary>
    private void BeginIntroCutscene(int runToken, string startRoomId)
    {
        waitingForIntroCutscene = true;
        ClearRoomView();
        SetInteractiveControls(false);
        SetStatus("Playing case intro.");

        cutsceneDirector.Play(
            caseData.IntroCutscene,
            () => CompleteIntroCutscene(runToken, startRoomId),
            HandleCutsceneScentCue);
    }

    /// <summary>
    /// Example: the intro starts with token 3, and the player restarts, so caseRunToken becomes 4.
    /// The old callback then arrives with 3 and returns without touching the new run.
    /// </summary>
    private void CompleteIntroCutscene(int runToken, string startRoomId)
    {
        if (runToken != caseRunToken)
        {
            return;
        }

        waitingForIntroCutscene = false;
        StartCaseRoom(startRoomId);
    }

    /// <summary>
    /// Enters the start room without pushing history or playing the travel sound. The prompt is set
    /// only if entering that room did not already end the case.
    /// </summary>
    private void StartCaseRoom(string startRoomId)
    {
        ShowRoom(startRoomId, false, "Start", false);

        if (!caseComplete && !caseFailed)
        {
            SetStatus("Pick a path, sniff it, then choose if it smells like the crown trail.");
        }
    }

    /// <summary>
    /// Cutscene scent cues never add to the sniff count, and a blank label is reported as "Cutscene
    /// scent".
    /// </summary>
    private void HandleCutsceneScentCue(
        string scentProfileId,
        float intensity,
        string sourceLabel,
        bool forceFullIntensity)
    {
        PlayScentProfile(
            scentProfileId,
            intensity,
            string.IsNullOrWhiteSpace(sourceLabel) ? "Cutscene scent" : sourceLabel,
            forceFullIntensity,
            false);
    }

    /// <summary>
    /// A limit of zero or below means unlimited reminders. With a limit of 3, the fourth press only
    /// reports that none are left. Each reminder plays at full intensity and is not counted as a
    /// sniff.
    /// </summary>
    public void PlayTargetScent()
    {
        if (caseData == null || caseComplete || caseFailed)
        {
            return;
        }

        int limit = caseData.TargetReminderLimit;
        if (limit > 0 && targetReminderCount >= limit)
        {
            SetStatus("No target scent reminders left.");
            UpdateCounters();
            return;
        }

        targetReminderCount++;
        PlayScentProfile(caseData.TargetScentProfileId, 1f, "Target scent", true, false);
        UpdateActionButtons();
    }

    /// <summary>
    /// In gameplay view the selection is first re-read from under the nose. Only a lit path or a
    /// scent-only prop may be sniffed. The steps that follow handle known paths, the sniff limit,
    /// playback, and recording the path as unlocked.
    /// </summary>
    public void SniffSelectedPath()
    {
        if (!showDebugHotspots)
        {
            RefreshFocusedPathSelection(true);
            // Scent props never light the reticle, so a scent-only selection is allowed through
            // without lit focus. Anything else needs a lit path.
            if (!HasLitGameplayPathFocus() && (selectedPath == null || !selectedPath.IsScentOnly))
            {
                ClearGameplaySelection();
                SetStatus("Move the nose over a lit path before sniffing.");
                return;
            }
        }

        if (selectedPath == null || caseComplete || caseFailed)
        {
            SetStatus(showDebugHotspots
                ? "Select a path or scented object before sniffing."
                : "Move the nose over a path or scented object before sniffing.");
            return;
        }

        // Known return routes have RequiresSniffBeforeChoice false. They are marked sniffed
        // without playing any scent or counting a sniff.
        if (!selectedPath.RequiresSniffBeforeChoice)
        {
            selectedPath.Sniffed = true;
            SetStatus(showDebugHotspots
                ? $"{selectedPath.Label}: already known. Follow when ready."
                : "Path already known. Follow when ready.");
            UpdateActionButtons();
            return;
        }

        // CountsAsSniff is false only for scent props, so sampling a prop never fails the case on
        // the sniff limit.
        if (selectedPath.CountsAsSniff && HasReachedSniffLimit())
        {
            FailCase("Sniff limit reached.");
            return;
        }

        PlaySniffSound();
        // PlayScentProfile returns false only when allowNavigationWithoutDevice is off and the
        // catalog, the device or the dispatch fails. In that case the path stays unsniffed and
        // cannot be followed.
        if (PlayScentProfile(selectedPath.ScentProfileId, selectedPath.Intensity, selectedPath.Label, false, selectedPath.CountsAsSniff))
        {
            selectedPath.Sniffed = true;
            // Scent-only paths produce an empty key and are never recorded. Navigation paths are
            // recorded so that reselecting them later restores Sniffed.
            MarkNavigationPathUnlocked(selectedPath);
            if (selectedPath.IsScentOnly)
            {
                SetStatus(showDebugHotspots
                    ? $"{selectedPath.Label}: scent sampled."
                    : "Scent sampled.");
            }
            else
            {
                SetStatus(showDebugHotspots
                    ? $"{selectedPath.Label}: scent sampled. Choose the path if it matches the crown trail."
                    : selectedPath.IsGenericExit
                        ? $"Scent sampled. {GetFollowActionPrompt("the path", false)}"
                        : $"Scent sampled. {GetFollowActionPrompt("the path", false)}");
            }
        }

        UpdateActionButtons();
    }

    /// <summary>
    /// Handler for the debug Choose button. It checks, in order, that a path is selected, that it
    /// has been sniffed if it must be, and that it is not scent-only, before committing.
    /// </summary>
    public void ChooseSelectedPath()
    {
        if (selectedPath == null || caseComplete || caseFailed)
        {
            SetStatus("Select a path before choosing.");
            return;
        }

        if (selectedPath.RequiresSniffBeforeChoice && !selectedPath.Sniffed)
        {
            SetStatus("Sniff the selected path before choosing it.");
            return;
        }

        if (!selectedPath.CanCommit)
        {
            SetStatus(showDebugHotspots
                ? $"{selectedPath.Label}: scented object only, no path to follow."
                : "That scent has no path to follow.");
            return;
        }

        CommitSelectedPath();
    }

    /// <summary>
    /// Finds the catalog and cutscene director in the scene when unassigned, caches the reticle's
    /// RectTransform and graphics, and makes sure both audio sources exist.
    /// </summary>
    private void ResolveSceneReferences()
    {
        if (odorCatalog == null)
        {
            odorCatalog = FindFirstObjectByType<OdorCatalogDatabase>(FindObjectsInactive.Include);
        }

        if (cutsceneDirector == null)
        {
            cutsceneDirector = FindFirstObjectByType<TaltelioCutsceneDirector>(FindObjectsInactive.Include);
        }

        if (focusReticleRoot != null && focusReticleTransform == null)
        {
            focusReticleTransform = focusReticleRoot.GetComponent<RectTransform>();
        }

        RefreshGameplayFocusGraphicsCache();
        UpdateGameplayFocusIndicatorVisual();

        EnsureAudioSources();
    }

    /// <summary>
    /// Each listener is removed before it is added, so calling this again never makes one click
    /// fire a handler twice.
    /// </summary>
    private void BindStaticButtons()
    {
        if (sniffButton != null)
        {
            sniffButton.onClick.RemoveListener(SniffSelectedPath);
            sniffButton.onClick.AddListener(SniffSelectedPath);
        }

        if (chooseButton != null)
        {
            chooseButton.onClick.RemoveListener(ChooseSelectedPath);
            chooseButton.onClick.AddListener(ChooseSelectedPath);
        }

        if (targetScentButton != null)
        {
            targetScentButton.onClick.RemoveListener(PlayTargetScent);
            targetScentButton.onClick.AddListener(PlayTargetScent);
        }

        if (restartButton != null)
        {
            restartButton.onClick.RemoveListener(RestartCase);
            restartButton.onClick.AddListener(RestartCase);
        }

        if (terminalRestartButton != null)
        {
            terminalRestartButton.onClick.RemoveListener(RestartCase);
            terminalRestartButton.onClick.AddListener(RestartCase);
        }

        if (debugHotspotToggle != null)
        {
            debugHotspotToggle.onValueChanged.RemoveListener(SetDebugHotspotVisibility);
            // Syncing without notification keeps this initial setup from running
            // SetDebugHotspotVisibility and its redraw.
            debugHotspotToggle.SetIsOnWithoutNotify(showDebugHotspots);
            debugHotspotToggle.onValueChanged.AddListener(SetDebugHotspotVisibility);
        }

        // Applies the debug and gameplay visibility of the path text, Choose and Sniff buttons,
        // reticle and meter right after binding.
        ApplyViewModeControls();
    }

    /// <summary>
    /// Both lookups are rebuilt from the serialized lists. For example, entries with IDs "Hall" and
    /// " hall " both map to the key "Hall", and only the first is kept.
    /// </summary>
    private void RebuildLookups()
    {
        roomsById.Clear();
        scentsById.Clear();

        for (int i = 0; i < roomLibrary.Count; i++)
        {
            TaltelioRoomData room = roomLibrary[i];
            string roomId = room != null ? Normalize(room.RoomId) : string.Empty;
            if (!string.IsNullOrEmpty(roomId) && !roomsById.ContainsKey(roomId))
            {
                roomsById.Add(roomId, room);
            }
        }

        for (int i = 0; i < scentProfileLibrary.Count; i++)
        {
            TaltelioScentProfileData scent = scentProfileLibrary[i];
            string scentId = scent != null ? Normalize(scent.ScentProfileId) : string.Empty;
            if (!string.IsNullOrEmpty(scentId) && !scentsById.ContainsKey(scentId))
            {
                scentsById.Add(scentId, scent);
            }
        }
    }

    /// <summary>
    /// Switches to a room by ID and redraws everything for it. An unknown or blank ID leaves the
    /// current room in place and only reports the problem. Start and Back pass false for the
    /// history push, and forward moves pass true.
    /// </summary>
    private void ShowRoom(string roomId, bool pushCurrentToHistory, string sourceLabel, bool playTravelSound = false)
    {
        string normalizedRoomId = Normalize(roomId);
        if (string.IsNullOrEmpty(normalizedRoomId) || !roomsById.TryGetValue(normalizedRoomId, out TaltelioRoomData nextRoom))
        {
            SetStatus($"Missing destination room '{roomId}' from {sourceLabel}.");
            return;
        }

        // Only rooms with a non-blank ID are pushed, so Back never leads to a room that cannot be
        // looked up by ID.
        if (pushCurrentToHistory && currentRoom != null && !string.IsNullOrWhiteSpace(currentRoom.RoomId))
        {
            roomHistory.Push(currentRoom.RoomId);
        }

        currentRoom = nextRoom;
        if (playTravelSound)
        {
            PlayTravelSound();
        }
        // The old selection and hover state are dropped before the view reset, because
        // ResetGameplayViewTransform centers the camera on a hotspot of the new room.
        selectedPath = null;
        ResetGameplayFocusPathHover();
        ResetGameplayViewTransform();
        DrawCurrentRoom();
        PlayCurrentRoomAudioLoop();
        // The ambient scent plays before the final-room check while caseComplete is still false.
        // The completion status set afterwards replaces the ambient status.
        PlayCurrentRoomAmbientScent();

        if (completeWhenEnteringFinalRoom && IsFinalRoom(currentRoom))
        {
            CompleteCase("Crown recovered. Prototype case complete.");
        }
    }

    /// <summary>
    /// Redraws the room: header, counters, background, view-mode controls, the three navigation
    /// zones, and hotspots. It then picks up whatever is under the nose in gameplay view, refreshes
    /// the selection text, and updates button states.
    /// </summary>
    private void DrawCurrentRoom()
    {
        ClearHotspots();
        UpdateRoomHeader();
        UpdateCounters();
        UpdateBackground();
        ApplyViewModeControls();

        ConfigureBackButton();
        ConfigureGenericExitButton(leftButton, currentRoom != null ? currentRoom.LeftExit : null, "Left");
        ConfigureGenericExitButton(rightButton, currentRoom != null ? currentRoom.RightExit : null, "Right");

        DrawHotspots();
        if (!showDebugHotspots)
        {
            RefreshFocusedPathSelection();
        }
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// The title shows the case title on the first line and the room's display name on the second.
    /// The room ID is used when the display name is blank, and "No room" when there is no room.
    /// </summary>
    private void UpdateRoomHeader()
    {
        if (titleText == null)
        {
            return;
        }

        if (caseData == null)
        {
            titleText.text = "Taltelio's Trail";
            return;
        }

        string roomLabel = currentRoom != null && !string.IsNullOrWhiteSpace(currentRoom.DisplayName)
            ? currentRoom.DisplayName
            : currentRoom != null
                ? currentRoom.RoomId
                : "No room";

        titleText.text = $"{caseData.Title}\n{roomLabel}";
    }

    private void SetIntro(string text)
    {
        if (introText != null)
        {
            introText.text = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
        }
    }

    /// <summary>
    /// Example text: "Sniffs 2/Unlimited   Mistakes 1/3   Target 0/2". Sniff and reminder limits go
    /// through FormatUnlimited, while the mistake limit is printed as a raw number.
    /// </summary>
    private void UpdateCounters()
    {
        int sniffLimit = caseData != null ? caseData.SniffLimit : 0;
        int mistakeLimit = caseData != null ? caseData.MistakeLimit : 0;
        int targetReminderLimit = caseData != null ? caseData.TargetReminderLimit : 0;

        if (counterText != null)
        {
            counterText.gameObject.SetActive(showDebugHotspots);
            counterText.text =
                $"Sniffs {sniffCount}/{FormatUnlimited(sniffLimit)}   " +
                $"Mistakes {mistakeCount}/{mistakeLimit}   " +
                $"Target {targetReminderCount}/{FormatUnlimited(targetReminderLimit)}";
        }

        UpdateEscapeMeter();
    }

    /// <summary>
    /// The meter is hidden in debug view, outside a room, during the intro, after the case ends, or
    /// when MistakeLimit is zero or below. SetAsLastSibling keeps it drawn above its siblings.
    /// </summary>
    private void UpdateEscapeMeter()
    {
        if (escapeMeterRoot == null)
        {
            return;
        }

        int mistakeLimit = caseData != null ? caseData.MistakeLimit : 0;
        bool showMeter = !showDebugHotspots
            && currentRoom != null
            && !waitingForIntroCutscene
            && !caseComplete
            && !caseFailed
            && mistakeLimit > 0;

        escapeMeterRoot.SetActive(showMeter);
        if (showMeter)
        {
            escapeMeterRoot.transform.SetAsLastSibling();
        }

        // Example: 1 mistake with a limit of 3 gives a fill of 0.33, and the handle is anchored at
        // x = 0.33. The value is clamped, so reaching the limit stops at a full bar.
        float normalizedMisses = mistakeLimit > 0
            ? Mathf.Clamp01((float)mistakeCount / mistakeLimit)
            : 0f;

        if (escapeMeterFillImage != null)
        {
            escapeMeterFillImage.fillAmount = normalizedMisses;
        }

        if (escapeMeterHandleTransform != null)
        {
            Vector2 anchor = new Vector2(normalizedMisses, 0.5f);
            escapeMeterHandleTransform.anchorMin = anchor;
            escapeMeterHandleTransform.anchorMax = anchor;
            escapeMeterHandleTransform.anchoredPosition = Vector2.zero;
        }

        if (escapeMeterHandleImage != null)
        {
            // The handle stays slightly faded until the first mistake, then turns fully opaque.
            float handleAlpha = mistakeCount > 0 ? 1f : 0.76f;
            escapeMeterHandleImage.color = new Color(1f, 1f, 1f, handleAlpha);
        }
    }

    /// <summary>
    /// The image is disabled when the room has no background, and preserveAspect follows the
    /// stretch option so hotspot regions still line up.
    /// </summary>
    private void UpdateBackground()
    {
        if (roomBackgroundImage == null)
        {
            return;
        }

        Sprite background = currentRoom != null ? currentRoom.Background : null;
        roomBackgroundImage.sprite = background;
        roomBackgroundImage.enabled = background != null;
        roomBackgroundImage.preserveAspect = !stretchBackgroundForHotspotAlignment;
    }

    /// <summary>
    /// The Back zone is usable only when there is history and the case is live. The available value
    /// is captured in the callbacks at redraw time, so the hover and click handlers see the state
    /// of this redraw.
    /// </summary>
    private void ConfigureBackButton()
    {
        if (backButton == null)
        {
            return;
        }

        backButton.onClick.RemoveAllListeners();

        bool available = roomHistory.Count > 0 && !caseComplete && !caseFailed;
        bool visible = available || (showDebugHotspots && !hideUnavailableGenericExits);
        backButton.gameObject.SetActive(visible);
        backButton.interactable = available;
        SetButtonText(backButton, "Back");
        ApplyNavigationZoneLayout(backButton, NavigationZonePlacement.Back);
        ConfigureNavigationZoneVisual(
            backButton,
            "↩",
            "Back",
            available,
            showDebugHotspots,
            hovering => HandleBackExitHover(available, hovering),
            inputButton => HandleBackExitZonePressed(available, inputButton));
    }

    /// <summary>
    /// A label equal to "Right" (any case) chooses the right-edge placement and arrow glyph. Any
    /// other label is laid out as the left zone.
    /// </summary>
    private void ConfigureGenericExitButton(Button button, TaltelioGenericExitData exitData, string label)
    {
        if (button == null)
        {
            return;
        }

        button.onClick.RemoveAllListeners();

        bool available = IsGenericExitAvailable(exitData) && !caseComplete && !caseFailed;
        bool visible = available || (showDebugHotspots && !hideUnavailableGenericExits);
        button.gameObject.SetActive(visible);
        button.interactable = available;
        SetButtonText(button, label);
        ApplyNavigationZoneLayout(button, string.Equals(label, "Right", StringComparison.OrdinalIgnoreCase)
            ? NavigationZonePlacement.Right
            : NavigationZonePlacement.Left);
        ConfigureNavigationZoneVisual(
            button,
            string.Equals(label, "Right", StringComparison.OrdinalIgnoreCase) ? "→" : "←",
            label,
            available,
            showDebugHotspots,
            hovering => HandleGenericExitHover(exitData, label, available, hovering),
            inputButton => HandleGenericExitZonePressed(exitData, label, inputButton));
    }

    /// <summary>
    /// Exits flagged to return to the previous room are never offered as left or right zones. Going
    /// back is handled by the Back zone, which reads roomHistory.
    /// </summary>
    private bool IsGenericExitAvailable(TaltelioGenericExitData exitData)
    {
        if (exitData == null || !exitData.Enabled || exitData.ReturnToPreviousRoom)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(exitData.DestinationRoomId);
    }

    /// <summary>
    /// In mouse-follow gameplay, a right click selects Back (unless it is already selected) and
    /// sniffs, and a left click selects it and commits when sniffed. FromBackExit always builds a
    /// sniffed path, so a left click returns at once. Debug view selects and sniffs on right click,
    /// and touch gameplay passes a left press on to HandleBackExitPressed.
    /// </summary>
    private void HandleBackExitZonePressed(bool available, PointerEventData.InputButton inputButton)
    {
        if (caseComplete || caseFailed || !available)
        {
            return;
        }

        if (!showDebugHotspots && ResolveGameplayControlMode() == GameplayControlMode.MouseFollowNose)
        {
            if (inputButton == PointerEventData.InputButton.Right)
            {
                if (!IsSameBackExitPath(selectedPath))
                {
                    SelectBackExit(false);
                }

                SniffSelectedPath();
                return;
            }

            if (inputButton == PointerEventData.InputButton.Left)
            {
                SelectBackExit(false);
                if (selectedPath != null && selectedPath.Sniffed)
                {
                    CommitFocusedSelection();
                    return;
                }

                SetStatus(showDebugHotspots ? "Back: sniff before returning." : "Sniff before returning.");
                return;
            }
        }

        if (showDebugHotspots)
        {
            SelectBackExit(true);
            if (inputButton == PointerEventData.InputButton.Right)
            {
                SniffSelectedPath();
            }

            return;
        }

        if (inputButton == PointerEventData.InputButton.Left)
        {
            HandleBackExitPressed();
        }
    }

    /// <summary>
    /// Same dispatch as for the Back zone, for a left or right exit. Here a left click commits only
    /// when this exit was sniffed before or its path key is already unlocked; otherwise it asks for
    /// a sniff.
    /// </summary>
    private void HandleGenericExitZonePressed(
        TaltelioGenericExitData exitData,
        string label,
        PointerEventData.InputButton inputButton)
    {
        if (caseComplete || caseFailed || !IsGenericExitAvailable(exitData))
        {
            return;
        }

        if (!showDebugHotspots && ResolveGameplayControlMode() == GameplayControlMode.MouseFollowNose)
        {
            if (inputButton == PointerEventData.InputButton.Right)
            {
                if (!IsSameGenericExitPath(selectedPath, exitData))
                {
                    SelectGenericExit(exitData, label);
                }

                SniffSelectedPath();
                return;
            }

            if (inputButton == PointerEventData.InputButton.Left)
            {
                SelectGenericExit(exitData, label);
                if (selectedPath != null && selectedPath.Sniffed)
                {
                    CommitFocusedSelection();
                    return;
                }

                SetStatus(showDebugHotspots ? $"{label}: sniff before following." : "Sniff before following.");
                return;
            }
        }

        if (inputButton == PointerEventData.InputButton.Left)
        {
            HandleGenericExitPressed(exitData, label);
        }
    }

    /// <summary>
    /// Example with the defaults (side width 0.12, back height 0.16, side height 0.72): the left
    /// zone spans x 0–0.12 and y 0.16–0.88, the right zone spans x 0.88–1, and Back spans the full
    /// width over y 0–0.16.
    /// </summary>
    private void ApplyNavigationZoneLayout(Button button, NavigationZonePlacement placement)
    {
        RectTransform rectTransform = button != null ? button.GetComponent<RectTransform>() : null;
        if (rectTransform == null)
        {
            return;
        }

        float sideWidth = Mathf.Clamp(navigationSideZoneWidth, 0.06f, 0.25f);
        float backHeight = Mathf.Clamp(navigationBackZoneHeight, 0.08f, 0.28f);
        float sideHeight = Mathf.Clamp(navigationSideZoneHeight, 0.5f, 0.95f);
        float bottomY = backHeight;
        // The side top is capped at 0.96. For example, a back height of 0.28 plus a side height of
        // 0.95 would reach 1.23, which becomes 1 under Clamp01 and is then pulled down to 0.96.
        float sideTopY = Mathf.Clamp01(bottomY + sideHeight);
        if (sideTopY > 0.96f)
        {
            sideTopY = 0.96f;
        }

        switch (placement)
        {
            case NavigationZonePlacement.Left:
                SetRectAnchors(rectTransform, new Vector2(0f, bottomY), new Vector2(sideWidth, sideTopY));
                break;
            case NavigationZonePlacement.Right:
                SetRectAnchors(rectTransform, new Vector2(1f - sideWidth, bottomY), new Vector2(1f, sideTopY));
                break;
            case NavigationZonePlacement.Back:
                SetRectAnchors(rectTransform, Vector2.zero, new Vector2(1f, backHeight));
                break;
        }
    }

    /// <summary>
    /// Zeroing both offsets makes the rect exactly fill the area between its anchors, so the layout
    /// depends only on the normalized anchor values.
    /// </summary>
    private static void SetRectAnchors(RectTransform rectTransform, Vector2 anchorMin, Vector2 anchorMax)
    {
        rectTransform.anchorMin = anchorMin;
        rectTransform.anchorMax = anchorMax;
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The zone's background image is made the raycast target. The label and icon are excluded so
    /// they do not intercept pointer events. The visual component is added once, then reconfigured
    /// on every redraw with the current availability and handlers.
    /// </summary>
    private void ConfigureNavigationZoneVisual(
        Button button,
        string gameplayGlyph,
        string debugLabel,
        bool available,
        bool debugMode,
        Action<bool> hoverHandler,
        Action<PointerEventData.InputButton> clickHandler)
    {
        if (button == null)
        {
            return;
        }

        Image backgroundImage = button.GetComponent<Image>();
        if (backgroundImage != null)
        {
            backgroundImage.raycastTarget = true;
        }

        // The Button's own color transition is turned off, leaving all visual state to the zone
        // visual component.
        button.transition = Selectable.Transition.None;

        TMP_Text existingLabel = button.GetComponentInChildren<TMP_Text>(true);
        if (existingLabel != null)
        {
            existingLabel.raycastTarget = false;
        }

        Image icon = FindNavigationZoneIcon(button.transform);
        if (icon != null)
        {
            icon.raycastTarget = false;
            icon.preserveAspect = true;
        }

        TaltelioTrailNavigationZoneVisual visual = button.GetComponent<TaltelioTrailNavigationZoneVisual>();
        if (visual == null)
        {
            visual = button.gameObject.AddComponent<TaltelioTrailNavigationZoneVisual>();
        }

        visual.Configure(
            backgroundImage,
            icon,
            existingLabel,
            gameplayGlyph,
            debugLabel,
            debugMode,
            available,
            tapCommitDragThresholdPixels,
            hoverHandler,
            clickHandler);
    }

    /// <summary>
    /// Searches the root and its children, inactive ones included, in hierarchy order. It skips the
    /// root's own Image and returns the first image with the icon name, or null if none matches.
    /// </summary>
    private static Image FindNavigationZoneIcon(Transform root)
    {
        if (root == null)
        {
            return null;
        }

        Image[] images = root.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            Image image = images[i];
            if (image != null
                && image.transform != root
                && image.name == NavigationZoneIconName)
            {
                return image;
            }
        }

        return null;
    }

    /// <summary>
    /// Debug view shows the selected-path text and the Choose button. The Sniff button is hidden
    /// only in mouse-follow gameplay, where the right click and Space key sniff instead.
    /// </summary>
    private void ApplyViewModeControls()
    {
        bool debugMode = showDebugHotspots;

        if (selectedPathText != null)
        {
            selectedPathText.gameObject.SetActive(debugMode);
        }

        if (chooseButton != null)
        {
            chooseButton.gameObject.SetActive(debugMode);
        }

        if (sniffButton != null)
        {
            bool mouseFollowMode = !debugMode && ResolveGameplayControlMode() == GameplayControlMode.MouseFollowNose;
            sniffButton.gameObject.SetActive(!mouseFollowMode);
        }

        if (focusReticleRoot != null)
        {
            // The reticle shows only during live gameplay in a room. It is moved to the last
            // sibling so it draws over the scene, then its position and alpha are refreshed.
            bool showFocusReticle = !debugMode && currentRoom != null && !caseComplete && !caseFailed && !waitingForIntroCutscene;
            focusReticleRoot.SetActive(showFocusReticle);
            focusReticleRoot.transform.SetAsLastSibling();
            UpdateGameplayFocusIndicatorPosition();
            UpdateGameplayFocusIndicatorVisual();
        }

        UpdateEscapeMeter();
    }

    /// <summary>
    /// Builds a Back path from the top of the history stack. ApplyNavigationPathState then marks it
    /// as a known return route, because its destination is that same top entry.
    /// </summary>
    private void SelectBackExit(bool announce = true)
    {
        if (caseComplete || caseFailed || roomHistory.Count == 0)
        {
            return;
        }

        selectedPath = CreateBackPendingPath();
        if (selectedPath == null)
        {
            SetStatus("No previous room in history.");
            return;
        }

        ApplyNavigationPathState(selectedPath);

        if (announce)
        {
            // The status text depends on the view and on whether a sniff is still needed. Debug
            // messages name Back, and gameplay messages say "path".
            SetStatus(showDebugHotspots
                ? selectedPath.RequiresSniffBeforeChoice
                    ? selectedPath.Sniffed
                        ? "Back already sampled. Return when ready."
                        : "Back selected. Sniff it before returning."
                    : "Back is known. Return when ready."
                : selectedPath.RequiresSniffBeforeChoice
                    ? selectedPath.Sniffed
                        ? "Path already sampled. Return when ready."
                        : "Sniff before returning."
                : "Path is known. Return when ready.");
        }
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// Intensity comes from the exit's ResolveIntensity, given the profile's default intensity, or
    /// 1 when the profile is unknown. The new path starts unsniffed unless it leads back to the
    /// previous room or its key was unlocked earlier.
    /// </summary>
    private void SelectGenericExit(TaltelioGenericExitData exitData, string label, bool announce = true)
    {
        if (caseComplete || caseFailed || exitData == null)
        {
            return;
        }

        selectedPath = PendingPath.FromGenericExit(
            label,
            exitData,
            exitData.ResolveIntensity(GetScentDefaultIntensity(exitData.ScentProfileId)));
        ApplyNavigationPathState(selectedPath);

        if (announce)
        {
            SetStatus(showDebugHotspots
                ? selectedPath.RequiresSniffBeforeChoice
                    ? selectedPath.Sniffed
                        ? $"{label} already sampled. Follow when ready."
                        : $"{label} selected. Sniff it before choosing."
                    : $"{label} is known. Follow when ready."
                : selectedPath.RequiresSniffBeforeChoice
                    ? selectedPath.Sniffed
                        ? "Path already sampled. Follow when ready."
                        : "Sniff before following."
                : "Path is known. Follow when ready.");
        }
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// Updates the hover count that lights the reticle. In gameplay view, hovering over Back
    /// selects it silently. Leaving clears the selection only if it is still this Back path, so a
    /// selection made elsewhere is kept.
    /// </summary>
    private void HandleBackExitHover(bool available, bool hovering)
    {
        SetGenericNavigationZoneHover(hovering, available);

        if (showDebugHotspots || !available || caseComplete || caseFailed)
        {
            return;
        }

        if (hovering)
        {
            SelectBackExit(false);
        }
        else if (IsSameBackExitPath(selectedPath))
        {
            ClearGameplaySelection();
        }
    }

    /// <summary>
    /// Same hover behavior as Back, for a left or right exit. Leaving only clears a selection that
    /// IsSameGenericExitPath matches to this exit.
    /// </summary>
    private void HandleGenericExitHover(TaltelioGenericExitData exitData, string label, bool available, bool hovering)
    {
        SetGenericNavigationZoneHover(hovering, available);

        if (showDebugHotspots || !available || caseComplete || caseFailed)
        {
            return;
        }

        if (hovering)
        {
            SelectGenericExit(exitData, label, false);
        }
        else if (IsSameGenericExitPath(selectedPath, exitData))
        {
            ClearGameplaySelection();
        }
    }

    /// <summary>
    /// Press handler for Back outside mouse-follow gameplay. Debug view only selects. In gameplay
    /// view the press commits when the path is sniffed, which is always true for a Back path.
    /// </summary>
    private void HandleBackExitPressed()
    {
        if (showDebugHotspots)
        {
            SelectBackExit();
            return;
        }

        if (caseComplete || caseFailed || roomHistory.Count == 0)
        {
            return;
        }

        // This is read before SelectBackExit replaces selectedPath, so it reflects the object the
        // player had already selected and sniffed.
        bool alreadyChosenForCommit = IsSameBackExitPath(selectedPath) && selectedPath.Sniffed;
        SelectBackExit();
        if (alreadyChosenForCommit || (selectedPath != null && selectedPath.Sniffed))
        {
            selectedPath.Sniffed = true;
            CommitSelectedPath();
        }
        else
        {
            SetStatus(showDebugHotspots ? "Back focused. Sniff before returning." : "Sniff before returning.");
        }
    }

    /// <summary>
    /// A first press selects the exit and asks for a sniff. A press after a successful sniff (or on
    /// an unlocked or return exit) commits. The earlier selection's Sniffed flag is captured before
    /// it is replaced.
    /// </summary>
    private void HandleGenericExitPressed(TaltelioGenericExitData exitData, string label)
    {
        if (showDebugHotspots)
        {
            SelectGenericExit(exitData, label);
            return;
        }

        if (caseComplete || caseFailed || exitData == null)
        {
            return;
        }

        bool alreadyChosenForCommit = IsSameGenericExitPath(selectedPath, exitData) && selectedPath.Sniffed;
        SelectGenericExit(exitData, label);
        if (alreadyChosenForCommit || (selectedPath != null && selectedPath.Sniffed))
        {
            selectedPath.Sniffed = true;
            CommitSelectedPath();
        }
        else
        {
            SetStatus(showDebugHotspots ? $"{label} focused. Sniff before following." : "Sniff before following.");
        }
    }

    /// <summary>
    /// The index passed on is the hotspot's position in the room's full list, so fallback names
    /// such as "Hotspot 3" count hidden entries too.
    /// </summary>
    private void DrawHotspots()
    {
        if (currentRoom == null || hotspotLayer == null)
        {
            return;
        }

        IReadOnlyList<TaltelioHotspotData> hotspots = currentRoom.Hotspots;
        for (int i = 0; i < hotspots.Count; i++)
        {
            TaltelioHotspotData hotspot = hotspots[i];
            if (hotspot == null || !ShouldShowHotspot(hotspot))
            {
                continue;
            }

            Button button = CreateHotspotButton(hotspot, i);
            if (button != null)
            {
                activeHotspotButtons.Add(button);
            }
        }
    }

    /// <summary>
    /// DebugOnlyAnswer hotspots are hidden in gameplay view. Scent props show in gameplay only when
    /// they have a scent ID, and navigation hotspots only when they have a destination or are
    /// final-hideout candidates. Debug view shows everything else.
    /// </summary>
    private bool ShouldShowHotspot(TaltelioHotspotData hotspot)
    {
        if (hotspot.VisualStyle == TaltelioHotspotVisualStyle.DebugOnlyAnswer && !showDebugHotspots)
        {
            return false;
        }

        if (IsScentOnlyHotspot(hotspot))
        {
            return showDebugHotspots || !string.IsNullOrWhiteSpace(hotspot.ScentProfileId);
        }

        return IsNavigationHotspotAvailable(hotspot) || showDebugHotspots;
    }

    /// <summary>
    /// Buttons can be clicked only in debug view on a live case. The click lambda captures this
    /// hotspot and the label resolved now.
    /// </summary>
    private Button CreateHotspotButton(TaltelioHotspotData hotspot, int index)
    {
        Button button = hotspotButtonPrefab != null
            ? Instantiate(hotspotButtonPrefab, hotspotLayer)
            : CreateRuntimeHotspotButton(hotspotLayer);

        if (button == null)
        {
            return null;
        }

        button.name = string.IsNullOrWhiteSpace(hotspot.HotspotId)
            ? $"Hotspot {index + 1}"
            : $"Hotspot {hotspot.HotspotId}";
        button.gameObject.SetActive(true);
        button.interactable = showDebugHotspots && !caseComplete && !caseFailed;

        RectTransform rectTransform = button.GetComponent<RectTransform>();
        ApplyHotspotRect(rectTransform, hotspot.NormalizedScreenRegion);
        ApplyHotspotDebugVisuals(button);

        string label = ResolveHotspotLabel(hotspot, index);
        SetButtonText(button, label);
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => HandleHotspotPressed(hotspot, label));
        return button;
    }

    /// <summary>
    /// The label is stretched to fill the button, and the image uses the same translucent amber as
    /// debug hotspots.
    /// </summary>
    private Button CreateRuntimeHotspotButton(RectTransform parent)
    {
        GameObject buttonObject = new GameObject("Hotspot", typeof(RectTransform), typeof(Image), typeof(Button));
        buttonObject.transform.SetParent(parent, false);

        Image image = buttonObject.GetComponent<Image>();
        image.color = new Color(1f, 0.74f, 0.18f, 0.28f);

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = image;

        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(buttonObject.transform, false);

        RectTransform labelRect = labelObject.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;

        TextMeshProUGUI label = labelObject.GetComponent<TextMeshProUGUI>();
        label.alignment = TextAlignmentOptions.Center;
        label.fontSize = 24f;
        label.color = Color.white;

        return button;
    }

    /// <summary>
    /// In gameplay view the hotspot image becomes fully transparent and stops receiving raycasts,
    /// and label alpha drops to 0. Hotspots are then found only through FindFocusedHotspot.
    /// </summary>
    private void ApplyHotspotDebugVisuals(Button button)
    {
        if (button == null)
        {
            return;
        }

        Image targetImage = button.targetGraphic as Image;
        if (targetImage == null)
        {
            targetImage = button.GetComponent<Image>();
        }

        if (targetImage != null)
        {
            targetImage.color = showDebugHotspots
                ? new Color(1f, 0.74f, 0.18f, 0.28f)
                : new Color(1f, 1f, 1f, 0f);
            targetImage.raycastTarget = showDebugHotspots;
        }

        TMP_Text[] labels = button.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < labels.Length; i++)
        {
            Color color = labels[i].color;
            color.a = showDebugHotspots ? 1f : 0f;
            labels[i].color = color;
        }
    }

    /// <summary>
    /// Regions are normalized with the origin at the top left, while UI anchors start at the
    /// bottom. Example: x 0.2, y 0.1, w 0.3, h 0.25 gives anchorMin (0.2, 0.65) and anchorMax (0.5,
    /// 0.9).
    /// </summary>
    private void ApplyHotspotRect(RectTransform rectTransform, Rect normalizedTopOrigin)
    {
        if (rectTransform == null)
        {
            return;
        }

        float left = Mathf.Clamp01(normalizedTopOrigin.x);
        float top = Mathf.Clamp01(normalizedTopOrigin.y);
        float width = Mathf.Clamp01(normalizedTopOrigin.width);
        float height = Mathf.Clamp01(normalizedTopOrigin.height);

        float right = Mathf.Clamp01(left + width);
        float topAnchor = Mathf.Clamp01(1f - top);
        // A region running past the bottom is clipped. For example, y 0.9 with h 0.3 gives a top
        // anchor of 0.1 and a bottom of 0, clamped from -0.2.
        float bottomAnchor = Mathf.Clamp01(topAnchor - height);

        rectTransform.anchorMin = new Vector2(left, bottomAnchor);
        rectTransform.anchorMax = new Vector2(right, topAnchor);
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// The player-facing label always wins. Gameplay view otherwise shows no text, and debug view
    /// falls back to the internal label, then the ID, then "Hotspot n".
    /// </summary>
    private string ResolveHotspotLabel(TaltelioHotspotData hotspot, int index)
    {
        if (!string.IsNullOrWhiteSpace(hotspot.PlayerFacingLabel))
        {
            return hotspot.PlayerFacingLabel.Trim();
        }

        if (!showDebugHotspots)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(hotspot.InternalLabel))
        {
            return hotspot.InternalLabel.Trim();
        }

        return !string.IsNullOrWhiteSpace(hotspot.HotspotId)
            ? hotspot.HotspotId.Trim()
            : $"Hotspot {index + 1}";
    }

    /// <summary>
    /// A blank label is replaced with "Focused path" or "Scented object". The path is then sniffed
    /// or known according to route and unlock state, and the status is announced.
    /// </summary>
    private void SelectHotspot(TaltelioHotspotData hotspot, string label)
    {
        if (caseComplete || caseFailed || hotspot == null)
        {
            return;
        }

        selectedPath = PendingPath.FromHotspot(
            string.IsNullOrWhiteSpace(label) ? GetFallbackHotspotLabel(hotspot) : label,
            hotspot,
            hotspot.ResolveIntensity(GetScentDefaultIntensity(hotspot.ScentProfileId)));
        ApplyNavigationPathState(selectedPath);

        SetStatus(showDebugHotspots
            ? selectedPath.IsScentOnly
                ? $"{selectedPath.Label} selected. Sniff it for ambience."
                : selectedPath.RequiresSniffBeforeChoice
                    ? selectedPath.Sniffed
                        ? $"{selectedPath.Label} already sampled. Follow when ready."
                        : $"{selectedPath.Label} selected. Sniff it before choosing."
                    : $"{selectedPath.Label} is known. Follow when ready."
            : selectedPath.IsScentOnly
                ? "Scented object focused. Sniff to sample."
                : selectedPath.RequiresSniffBeforeChoice
                    ? selectedPath.Sniffed
                        ? "Path already sampled. Follow when ready."
                        : "Sniff before following."
                : "Path is known. Follow when ready.");
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// Debug view only selects. Otherwise, a press on a hotspot that was already selected and
    /// sniffed, or one restored as sniffed, commits it. Scent props never commit, and a press on
    /// one only updates the prompt.
    /// </summary>
    private void HandleHotspotPressed(TaltelioHotspotData hotspot, string label)
    {
        if (showDebugHotspots)
        {
            SelectHotspot(hotspot, label);
            return;
        }

        if (caseComplete || caseFailed || hotspot == null)
        {
            return;
        }

        bool alreadyChosenForCommit = IsSameHotspotPath(selectedPath, hotspot) &&
                                      selectedPath.Sniffed;
        SelectHotspot(hotspot, label);
        if (alreadyChosenForCommit || (selectedPath != null && selectedPath.Sniffed && !selectedPath.IsScentOnly))
        {
            selectedPath.Sniffed = true;
            if (!selectedPath.IsScentOnly)
            {
                CommitSelectedPath();
                return;
            }
        }

        SetStatus(showDebugHotspots
            ? selectedPath.IsScentOnly
                ? $"{selectedPath.Label} focused. Sniff to sample."
                : $"{selectedPath.Label} focused. Sniff before following."
            : selectedPath.IsScentOnly
                ? "Scented object focused. Sniff to sample."
                : "Sniff before following.");
    }

    /// <summary>
    /// Scroll zoom works in every control mode unless the pointer is over blocking UI. Two or more
    /// touches pinch, one touch pans and taps, and with no touches the mouse is handled by the
    /// resolved mode.
    /// </summary>
    private void HandleGameplayViewInput()
    {
        if (roomBackgroundImage == null)
        {
            return;
        }

        GameplayControlMode controlMode = ResolveGameplayControlMode();

        float scrollDelta = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scrollDelta) > 0.01f && !IsPointerOverBlockingUi(Input.mousePosition))
        {
            SetGameplayZoom(currentGameplayZoom + (scrollDelta * gameplayMouseWheelZoomSpeed));
        }

        if (Input.touchCount >= 2)
        {
            HandleTouchPinchAndPan();
        }
        else if (Input.touchCount == 1)
        {
            HandleSingleTouchPanAndTap(Input.GetTouch(0));
        }
        else if (controlMode == GameplayControlMode.MouseFollowNose)
        {
            HandleMouseFollowNose();
        }
        else
        {
            HandleMousePanAndTap();
        }
    }

    /// <summary>
    /// An explicit mode is returned unchanged, and Auto is resolved from
    /// Application.isMobilePlatform.
    /// </summary>
    private GameplayControlMode ResolveGameplayControlMode()
    {
        if (gameplayControlMode != GameplayControlMode.Auto)
        {
            return gameplayControlMode;
        }

        return Application.isMobilePlatform
            ? GameplayControlMode.TouchPanNose
            : GameplayControlMode.MouseFollowNose;
    }

    /// <summary>
    /// The nose follows the pointer only over the background and outside blocking UI. Navigation
    /// zones do not count as blocking, so the nose still follows over them, but a left click there
    /// is left to the zone instead of committing here.
    /// </summary>
    private void HandleMouseFollowNose()
    {
        Vector2 pointerPosition = Input.mousePosition;
        bool pointerOverNavigationZone = IsPointerOverNavigationZone(pointerPosition);
        bool pointerBlocked = IsPointerOverBlockingUi(pointerPosition);
        bool pointerOverScene = !pointerBlocked && IsPointerOverGameplayScene(pointerPosition);

        if (pointerOverScene)
        {
            SetGameplayFocusFromScreenPoint(pointerPosition);
        }

        HandleMouseFollowPan(pointerPosition, pointerBlocked, pointerOverNavigationZone);
        HandleMouseFollowKeyboardActions();
        HandleMouseFollowClick(pointerPosition, pointerOverScene && !pointerOverNavigationZone);
    }

    /// <summary>
    /// Keyboard sniff and commit go through the same methods as the mouse buttons, so the same
    /// lit-focus and sniff rules apply.
    /// </summary>
    private void HandleMouseFollowKeyboardActions()
    {
        if (mouseFollowSniffKey != KeyCode.None && Input.GetKeyDown(mouseFollowSniffKey))
        {
            SniffSelectedPath();
        }

        if ((mouseFollowCommitKey != KeyCode.None && Input.GetKeyDown(mouseFollowCommitKey))
            || Input.GetKeyDown(KeyCode.KeypadEnter))
        {
            CommitFocusedSelection();
        }
    }

    /// <summary>
    /// A left click commits only if it both started and ended over the scene and moved no farther
    /// than the threshold. With the default of 18 pixels, a 20-pixel move cancels the commit.
    /// </summary>
    private void HandleMouseFollowClick(Vector2 pointerPosition, bool pointerOverScene)
    {
        if (Input.GetMouseButtonDown(0))
        {
            pointerDownForGameplayClick = pointerOverScene;
            gameplayClickDragged = false;
            pointerDownPosition = pointerPosition;
        }
        else if (pointerDownForGameplayClick && Input.GetMouseButton(0))
        {
            if ((pointerPosition - pointerDownPosition).magnitude > tapCommitDragThresholdPixels)
            {
                gameplayClickDragged = true;
            }
        }
        else if (Input.GetMouseButtonUp(0))
        {
            if (pointerDownForGameplayClick && !gameplayClickDragged && pointerOverScene)
            {
                CommitFocusedSelection();
            }

            pointerDownForGameplayClick = false;
        }
    }

    /// <summary>
    /// Re-reads the nose target with an announcement, then sniffs only if something is selected and
    /// the case is live.
    /// </summary>
    private void SniffFocusedSelection()
    {
        RefreshFocusedPathSelection(true);
        if (selectedPath == null || caseComplete || caseFailed)
        {
            return;
        }

        SniffSelectedPath();
    }

    /// <summary>
    /// Right or middle drag pans the view. A right click released without dragging past the
    /// threshold, over the scene and not over a zone, sniffs the nose target. A press over blocking
    /// UI cancels both actions.
    /// </summary>
    private void HandleMouseFollowPan(
        Vector2 pointerPosition,
        bool pointerBlocked,
        bool pointerOverNavigationZone)
    {
        if (!allowMousePanWithRightOrMiddleButton)
        {
            return;
        }

        if (Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
        {
            if (pointerBlocked)
            {
                pointerDownForPan = false;
                pointerDownForMouseSniff = false;
                return;
            }

            pointerDownForPan = true;
            pointerDraggedForPan = false;
            pointerDownForMouseSniff = Input.GetMouseButtonDown(1);
            mouseSniffDragged = false;
            mouseSniffDownPosition = pointerPosition;
            pointerLastPosition = pointerPosition;
        }
        else if (pointerDownForPan && (Input.GetMouseButton(1) || Input.GetMouseButton(2)))
        {
            Vector2 panDelta = pointerPosition - pointerLastPosition;
            if (panDelta.sqrMagnitude > 0.01f)
            {
                PanGameplayView(panDelta);
            }

            if (pointerDownForMouseSniff
                && (pointerPosition - mouseSniffDownPosition).magnitude > tapCommitDragThresholdPixels)
            {
                mouseSniffDragged = true;
            }

            pointerLastPosition = pointerPosition;
        }
        else if (pointerDownForPan && (Input.GetMouseButtonUp(1) || Input.GetMouseButtonUp(2)))
        {
            bool shouldSniffOnRelease = Input.GetMouseButtonUp(1)
                && pointerDownForMouseSniff
                && !mouseSniffDragged
                && !pointerOverNavigationZone
                && !IsPointerOverBlockingUi(pointerPosition)
                && IsPointerOverGameplayScene(pointerPosition);

            pointerDownForPan = false;
            pointerDownForMouseSniff = false;

            if (shouldSniffOnRelease)
            {
                SniffFocusedSelection();
            }
        }
    }

    /// <summary>
    /// Mouse handling for non-mouse-follow modes, for example touch mode on a desktop. A left drag
    /// pans, and a release without a drag commits the nose target.
    /// </summary>
    private void HandleMousePanAndTap()
    {
        Vector2 mousePosition = Input.mousePosition;
        if (Input.GetMouseButtonDown(0))
        {
            if (IsPointerOverBlockingUi(mousePosition))
            {
                pointerDownForPan = false;
                return;
            }

            pointerDownForPan = true;
            pointerDraggedForPan = false;
            pointerDownPosition = mousePosition;
            pointerLastPosition = mousePosition;
        }
        else if (pointerDownForPan && Input.GetMouseButton(0))
        {
            Vector2 panDelta = mousePosition - pointerLastPosition;
            if (panDelta.sqrMagnitude > 0.01f)
            {
                PanGameplayView(panDelta);
            }

            if ((mousePosition - pointerDownPosition).magnitude > tapCommitDragThresholdPixels)
            {
                pointerDraggedForPan = true;
            }

            pointerLastPosition = mousePosition;
        }
        else if (pointerDownForPan && Input.GetMouseButtonUp(0))
        {
            if (!pointerDraggedForPan)
            {
                CommitFocusedSelection();
            }

            pointerDownForPan = false;
        }
    }

    /// <summary>
    /// Same tap-or-drag rules for one finger. A cancelled touch never commits, even without
    /// movement.
    /// </summary>
    private void HandleSingleTouchPanAndTap(Touch touch)
    {
        if (touch.phase == TouchPhase.Began)
        {
            if (IsPointerOverBlockingUi(touch.position))
            {
                pointerDownForPan = false;
                return;
            }

            pointerDownForPan = true;
            pointerDraggedForPan = false;
            pointerDownPosition = touch.position;
            pointerLastPosition = touch.position;
        }
        else if (pointerDownForPan && (touch.phase == TouchPhase.Moved || touch.phase == TouchPhase.Stationary))
        {
            Vector2 panDelta = touch.position - pointerLastPosition;
            if (panDelta.sqrMagnitude > 0.01f)
            {
                PanGameplayView(panDelta);
            }

            if ((touch.position - pointerDownPosition).magnitude > tapCommitDragThresholdPixels)
            {
                pointerDraggedForPan = true;
            }

            pointerLastPosition = touch.position;
        }
        else if (pointerDownForPan && (touch.phase == TouchPhase.Ended || touch.phase == TouchPhase.Canceled))
        {
            if (!pointerDraggedForPan && touch.phase == TouchPhase.Ended)
            {
                CommitFocusedSelection();
            }

            pointerDownForPan = false;
        }
    }

    /// <summary>
    /// Two-finger zoom and pan. The frame a finger lands only records the distance, and later
    /// frames change zoom by 0.004 per pixel, so spreading the fingers by 100 pixels adds 0.4.
    /// Clearing the pan flag stops a finger that stays down from turning into a tap.
    /// </summary>
    private void HandleTouchPinchAndPan()
    {
        Touch first = Input.GetTouch(0);
        Touch second = Input.GetTouch(1);

        Vector2 firstPosition = first.position;
        Vector2 secondPosition = second.position;
        float currentDistance = Vector2.Distance(firstPosition, secondPosition);

        if (first.phase == TouchPhase.Began || second.phase == TouchPhase.Began || previousTouchDistance <= 0f)
        {
            previousTouchDistance = currentDistance;
            pointerDownForPan = false;
            return;
        }

        float distanceDelta = currentDistance - previousTouchDistance;
        SetGameplayZoom(currentGameplayZoom + (distanceDelta * 0.004f));

        // The view pans by the average movement of the two fingers.
        Vector2 panDelta = (first.deltaPosition + second.deltaPosition) * 0.5f;
        PanGameplayView(panDelta);
        previousTouchDistance = currentDistance;
    }

    /// <summary>
    /// Raycasts every UI element under the point. Navigation zones, anything under the hotspot
    /// layer, and the background image are ignored, and any other hit counts as blocking. With no
    /// EventSystem, nothing blocks.
    /// </summary>
    private bool IsPointerOverBlockingUi(Vector2 screenPosition)
    {
        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null)
        {
            return false;
        }

        var eventData = new PointerEventData(eventSystem)
        {
            position = screenPosition
        };
        List<RaycastResult> results = new List<RaycastResult>();
        eventSystem.RaycastAll(eventData, results);

        for (int i = 0; i < results.Count; i++)
        {
            GameObject candidate = results[i].gameObject;
            if (candidate == null || candidate.GetComponentInParent<TaltelioTrailNavigationZoneVisual>() != null)
            {
                continue;
            }

            Transform candidateTransform = candidate.transform;
            bool isRoomContent = hotspotLayer != null && candidateTransform.IsChildOf(hotspotLayer);
            bool isRoomImage = roomBackgroundImage != null && candidateTransform.IsChildOf(roomBackgroundImage.transform);
            if (!isRoomContent && !isRoomImage)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when any raycast hit belongs to an object with a navigation zone visual in its parents.
    /// </summary>
    private bool IsPointerOverNavigationZone(Vector2 screenPosition)
    {
        EventSystem eventSystem = EventSystem.current;
        if (eventSystem == null)
        {
            return false;
        }

        var eventData = new PointerEventData(eventSystem)
        {
            position = screenPosition
        };
        List<RaycastResult> results = new List<RaycastResult>();
        eventSystem.RaycastAll(eventData, results);

        for (int i = 0; i < results.Count; i++)
        {
            GameObject candidate = results[i].gameObject;
            if (candidate != null && candidate.GetComponentInParent<TaltelioTrailNavigationZoneVisual>() != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The null camera argument treats the canvas as screen-space overlay, matching the other
    /// screen-point conversions in this class.
    /// </summary>
    private bool IsPointerOverGameplayScene(Vector2 screenPosition)
    {
        RectTransform imageRect = roomBackgroundImage != null ? roomBackgroundImage.rectTransform : null;
        return imageRect != null && RectTransformUtility.RectangleContainsScreenPoint(imageRect, screenPosition, null);
    }

    /// <summary>
    /// The pointer is converted into the reticle parent's local space and clamped, so the nose
    /// stays inside the padded parent even when the pointer is near the edge.
    /// </summary>
    private void SetGameplayFocusFromScreenPoint(Vector2 screenPosition)
    {
        RectTransform focusParent = GetGameplayFocusParent();
        if (focusParent == null)
        {
            return;
        }

        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(focusParent, screenPosition, null, out Vector2 localFocus))
        {
            return;
        }

        gameplayFocusOffset = ClampGameplayFocusOffset(localFocus);
        UpdateGameplayFocusIndicatorPosition();
    }

    /// <summary>
    /// A drag first moves the nose back toward center on any axis where it is off-center against
    /// the drag, then pans the background. Motion beyond the pan limit moves the nose the other
    /// way. Example: limit 100, pan 90, nose 0, and a drag of +30 pans to 100, and the 20 left over
    /// moves the nose to -20.
    /// </summary>
    private void PanGameplayView(Vector2 screenDelta)
    {
        // Panning moves what is under the nose, so a left or right exit chosen by hovering is
        // dropped in gameplay view.
        ClearGameplayGenericExitSelection();

        Vector2 requestedPanDelta = screenDelta * gameplayPanSpeed;
        Vector2 viewPanDelta = ReturnGameplayFocusTowardCenter(
            requestedPanDelta,
            out bool returnedFocusX,
            out bool returnedFocusY);

        RectTransform backgroundRect = roomBackgroundImage != null ? roomBackgroundImage.rectTransform : null;
        Vector2 panLimit = GetGameplayPanLimit(backgroundRect);
        Vector2 unclampedPanOffset = gameplayPanOffset + viewPanDelta;
        Vector2 clampedPanOffset = ClampVector2(unclampedPanOffset, -panLimit, panLimit);
        Vector2 overshoot = unclampedPanOffset - clampedPanOffset;

        gameplayPanOffset = clampedPanOffset;

        // Overshoot is not pushed into the nose on an axis already used to return it toward
        // center, so the nose is not moved twice by one drag.
        if (overshoot.sqrMagnitude > 0.0001f)
        {
            Vector2 focusPanDelta = new Vector2(
                returnedFocusX ? 0f : -overshoot.x,
                returnedFocusY ? 0f : -overshoot.y);
            gameplayFocusOffset = ClampGameplayFocusOffset(gameplayFocusOffset + focusPanDelta);
        }

        ApplyGameplayViewTransform();
    }

    /// <summary>
    /// The lower bound is never below 1, and the upper bound never below the minimum. With min 1
    /// and max 2.8, a request of 3.1 gives 2.8.
    /// </summary>
    private void SetGameplayZoom(float zoom)
    {
        ClearGameplayGenericExitSelection();
        currentGameplayZoom = Mathf.Clamp(zoom, Mathf.Max(1f, gameplayMinZoom), Mathf.Max(gameplayMinZoom, gameplayMaxZoom));
        ApplyGameplayViewTransform();
    }

    /// <summary>
    /// Debug view always shows the background at zoom 1. Gameplay view uses the default zoom
    /// clamped to the configured range, with pan, nose and gesture flags cleared. It then centers
    /// on a hotspot when one is visible; that centering applies the transform itself.
    /// </summary>
    private void ResetGameplayViewTransform()
    {
        currentGameplayZoom = showDebugHotspots
            ? 1f
            : Mathf.Clamp(gameplayDefaultZoom, gameplayMinZoom, gameplayMaxZoom);
        gameplayPanOffset = Vector2.zero;
        gameplayFocusOffset = Vector2.zero;
        pointerDownForPan = false;
        pointerDownForGameplayClick = false;
        pointerDownForMouseSniff = false;
        gameplayClickDragged = false;
        mouseSniffDragged = false;
        ResetGameplayFocusPathHover();

        if (!showDebugHotspots && CenterGameplayViewOnDefaultHotspot())
        {
            return;
        }

        ApplyGameplayViewTransform();
    }

    /// <summary>
    /// Prefers the first visible navigation hotspot and falls back to the first visible scent prop.
    /// Returns false when nothing is visible, so the caller applies the plain centered view.
    /// </summary>
    private bool CenterGameplayViewOnDefaultHotspot()
    {
        if (currentRoom == null || roomBackgroundImage == null)
        {
            return false;
        }

        IReadOnlyList<TaltelioHotspotData> hotspots = currentRoom.Hotspots;
        for (int i = 0; i < hotspots.Count; i++)
        {
            TaltelioHotspotData hotspot = hotspots[i];
            if (hotspot != null && ShouldShowHotspot(hotspot) && !IsScentOnlyHotspot(hotspot))
            {
                CenterGameplayViewOnHotspot(hotspot);
                return true;
            }
        }

        for (int i = 0; i < hotspots.Count; i++)
        {
            TaltelioHotspotData hotspot = hotspots[i];
            if (hotspot != null && ShouldShowHotspot(hotspot))
            {
                CenterGameplayViewOnHotspot(hotspot);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Pans so the hotspot's center lands at screen center, and gives the nose whatever the pan
    /// limit cannot reach. Example: width 1000, zoom 1.5, center x 0.9 gives local 400 and a
    /// desired pan of -600. The limit of 250 leaves the pan at -250, and the nose gets 350.
    /// </summary>
    private void CenterGameplayViewOnHotspot(TaltelioHotspotData hotspot)
    {
        RectTransform backgroundRect = roomBackgroundImage.rectTransform;
        Rect rect = backgroundRect.rect;
        Rect normalized = hotspot.NormalizedScreenRegion;

        float normalizedCenterX = Mathf.Clamp01(normalized.x + (normalized.width * 0.5f));
        float normalizedCenterY = Mathf.Clamp01(normalized.y + (normalized.height * 0.5f));
        float localCenterX = Mathf.Lerp(rect.xMin, rect.xMax, normalizedCenterX);
        // Interpolating from yMax to yMin flips the top-origin normalized y into the rect's local
        // y, which grows upward.
        float localCenterY = Mathf.Lerp(rect.yMax, rect.yMin, normalizedCenterY);

        Vector2 desiredPanOffset = -new Vector2(localCenterX, localCenterY) * currentGameplayZoom;
        Vector2 panLimit = GetGameplayPanLimit(backgroundRect);
        gameplayPanOffset = ClampVector2(desiredPanOffset, -panLimit, panLimit);
        gameplayFocusOffset = ClampGameplayFocusOffset(-(desiredPanOffset - gameplayPanOffset));
        ApplyGameplayViewTransform();
    }

    /// <summary>
    /// Both offsets are clamped again every time, because a zoom change shrinks the pan limit, and
    /// the reticle is updated to match.
    /// </summary>
    private void ApplyGameplayViewTransform()
    {
        if (roomBackgroundImage == null)
        {
            return;
        }

        RectTransform backgroundRect = roomBackgroundImage.rectTransform;
        Vector2 panLimit = GetGameplayPanLimit(backgroundRect);
        gameplayPanOffset = ClampVector2(gameplayPanOffset, -panLimit, panLimit);
        gameplayFocusOffset = ClampGameplayFocusOffset(gameplayFocusOffset);

        backgroundRect.localScale = new Vector3(currentGameplayZoom, currentGameplayZoom, 1f);
        backgroundRect.anchoredPosition = gameplayPanOffset;

        UpdateGameplayFocusIndicatorPosition();
        UpdateGameplayFocusIndicatorVisual();
    }

    /// <summary>
    /// Half of the extra size created by zooming. For example, width 1000 at zoom 1.45 allows 225
    /// units of pan each way. At zoom 1 or below the limit is 0.
    /// </summary>
    private Vector2 GetGameplayPanLimit(RectTransform rectTransform)
    {
        if (rectTransform == null)
        {
            return Vector2.zero;
        }

        Rect rect = rectTransform.rect;
        float horizontalLimit = Mathf.Max(0f, rect.width * (currentGameplayZoom - 1f) * 0.5f);
        float verticalLimit = Mathf.Max(0f, rect.height * (currentGameplayZoom - 1f) * 0.5f);
        return new Vector2(horizontalLimit, verticalLimit);
    }

    /// <summary>
    /// Runs the per-axis return on each axis and stores the new nose offset. It returns the part of
    /// the drag still left for panning, and reports which axes spent some of the drag on the nose.
    /// </summary>
    private Vector2 ReturnGameplayFocusTowardCenter(
        Vector2 panDelta,
        out bool returnedFocusX,
        out bool returnedFocusY)
    {
        float focusX = gameplayFocusOffset.x;
        float focusY = gameplayFocusOffset.y;
        float remainingPanX = ReturnGameplayFocusAxisTowardCenter(panDelta.x, ref focusX, out returnedFocusX);
        float remainingPanY = ReturnGameplayFocusAxisTowardCenter(panDelta.y, ref focusY, out returnedFocusY);

        gameplayFocusOffset = new Vector2(focusX, focusY);
        return new Vector2(remainingPanX, remainingPanY);
    }

    /// <summary>
    /// A drag pulls the nose toward center only when the nose is off-center on the side opposite
    /// the drag. Example: nose at -20 with a drag of -30 recenters the nose to 0 and returns -10
    /// for panning. A nose within 0.01 of center, or a tiny drag, passes the drag through
    /// unchanged.
    /// </summary>
    private static float ReturnGameplayFocusAxisTowardCenter(float panDelta, ref float focusOffset, out bool returnedFocus)
    {
        returnedFocus = false;
        float requestedFocusDelta = -panDelta;
        if (Mathf.Abs(focusOffset) < 0.01f
            || Mathf.Abs(requestedFocusDelta) < 0.01f
            || Mathf.Sign(focusOffset) == Mathf.Sign(requestedFocusDelta))
        {
            return panDelta;
        }

        returnedFocus = true;
        float focusDistance = Mathf.Abs(focusOffset);
        float requestedMove = Mathf.Abs(requestedFocusDelta);

        if (requestedMove <= focusDistance)
        {
            focusOffset += requestedFocusDelta;
            if (Mathf.Abs(focusOffset) < 0.01f)
            {
                focusOffset = 0f;
            }

            return 0f;
        }

        float remainingFocusDelta = Mathf.Sign(requestedFocusDelta) * (requestedMove - focusDistance);
        focusOffset = 0f;
        return -remainingFocusDelta;
    }

    private Vector2 ClampGameplayFocusOffset(Vector2 offset)
    {
        Vector2 limit = GetGameplayFocusLimit();
        return ClampVector2(offset, -limit, limit);
    }

    /// <summary>
    /// The nose may travel half the parent size minus half the scaled reticle size minus the
    /// padding. For example, a parent 1920 wide with an 80-wide reticle and padding 12 gives 908. A
    /// positive manual cap can only shrink this per axis.
    /// </summary>
    private Vector2 GetGameplayFocusLimit()
    {
        RectTransform reticleTransform = focusReticleTransform;
        if (reticleTransform == null && focusReticleRoot != null)
        {
            reticleTransform = focusReticleRoot.GetComponent<RectTransform>();
            focusReticleTransform = reticleTransform;
        }

        float padding = Mathf.Max(0f, gameplayFocusEdgePadding);
        Vector2 computedLimit;
        RectTransform focusParent = GetGameplayFocusParent();
        if (focusParent != null)
        {
            Rect parentRect = focusParent.rect;
            Vector2 reticleHalfSize = GetGameplayFocusReticleHalfSize(reticleTransform);
            computedLimit = new Vector2(
                Mathf.Max(0f, (parentRect.width * 0.5f) - reticleHalfSize.x - padding),
                Mathf.Max(0f, (parentRect.height * 0.5f) - reticleHalfSize.y - padding));
        }
        else
        {
            // Without a reticle parent, the screen's half size minus the padding is used instead.
            computedLimit = new Vector2(
                Mathf.Max(0f, (Screen.width * 0.5f) - padding),
                Mathf.Max(0f, (Screen.height * 0.5f) - padding));
        }

        Vector2 manualLimit = new Vector2(
            Mathf.Max(0f, gameplayFocusMaxOffset.x),
            Mathf.Max(0f, gameplayFocusMaxOffset.y));

        if (manualLimit.x > 0f)
        {
            computedLimit.x = Mathf.Min(computedLimit.x, manualLimit.x);
        }

        if (manualLimit.y > 0f)
        {
            computedLimit.y = Mathf.Min(computedLimit.y, manualLimit.y);
        }

        return computedLimit;
    }

    /// <summary>
    /// The reticle's parent rect is the space in which gameplayFocusOffset is measured. It is null
    /// when there is no reticle, or when its parent is not a RectTransform.
    /// </summary>
    private RectTransform GetGameplayFocusParent()
    {
        if (focusReticleTransform == null && focusReticleRoot != null)
        {
            focusReticleTransform = focusReticleRoot.GetComponent<RectTransform>();
        }

        return focusReticleTransform != null
            ? focusReticleTransform.parent as RectTransform
            : null;
    }

    /// <summary>
    /// Uses the rect size times local scale, taking the absolute value so a mirrored scale still
    /// gives a positive half size.
    /// </summary>
    private static Vector2 GetGameplayFocusReticleHalfSize(RectTransform reticleTransform)
    {
        if (reticleTransform == null)
        {
            return Vector2.zero;
        }

        Rect reticleRect = reticleTransform.rect;
        Vector3 reticleScale = reticleTransform.localScale;
        return new Vector2(
            Mathf.Abs(reticleRect.width * reticleScale.x) * 0.5f,
            Mathf.Abs(reticleRect.height * reticleScale.y) * 0.5f);
    }

    private static Vector2 ClampVector2(Vector2 value, Vector2 min, Vector2 max)
    {
        return new Vector2(
            Mathf.Clamp(value.x, min.x, max.x),
            Mathf.Clamp(value.y, min.y, max.y));
    }

    private void UpdateGameplayFocusIndicatorPosition()
    {
        if (focusReticleRoot == null)
        {
            return;
        }

        if (focusReticleTransform == null)
        {
            focusReticleTransform = focusReticleRoot.GetComponent<RectTransform>();
        }

        if (focusReticleTransform != null)
        {
            focusReticleTransform.anchoredPosition = gameplayFocusOffset;
        }
    }

    /// <summary>
    /// Every reticle graphic is excluded from raycasts, so the nose never blocks clicks or zone
    /// hovers beneath it.
    /// </summary>
    private void RefreshGameplayFocusGraphicsCache()
    {
        focusReticleGraphics = focusReticleRoot != null
            ? focusReticleRoot.GetComponentsInChildren<Graphic>(true)
            : null;

        if (focusReticleGraphics == null)
        {
            return;
        }

        for (int i = 0; i < focusReticleGraphics.Length; i++)
        {
            Graphic graphic = focusReticleGraphics[i];
            if (graphic != null)
            {
                graphic.raycastTarget = false;
            }
        }
    }

    /// <summary>
    /// Sets one alpha on all reticle graphics: the path alpha while a navigation hotspot is under
    /// the nose or a zone is hovered during live gameplay, otherwise the dim alpha.
    /// </summary>
    private void UpdateGameplayFocusIndicatorVisual()
    {
        if (focusReticleRoot == null)
        {
            return;
        }

        if (focusReticleGraphics == null || focusReticleGraphics.Length == 0)
        {
            RefreshGameplayFocusGraphicsCache();
        }

        bool showLitPath = !showDebugHotspots
            && !caseComplete
            && !caseFailed
            && (gameplayFocusOverNavigationHotspot || hoveredGenericNavigationZoneCount > 0);
        float alpha = showLitPath
            ? gameplayFocusPathAlpha
            : gameplayFocusDimAlpha;

        if (focusReticleGraphics == null)
        {
            return;
        }

        for (int i = 0; i < focusReticleGraphics.Length; i++)
        {
            Graphic graphic = focusReticleGraphics[i];
            if (graphic == null)
            {
                continue;
            }

            Color color = graphic.color;
            color.a = alpha;
            graphic.color = color;
        }
    }

    private void ResetGameplayFocusPathHover()
    {
        gameplayFocusOverNavigationHotspot = false;
        hoveredGenericNavigationZoneCount = 0;
        UpdateGameplayFocusIndicatorVisual();
    }

    /// <summary>
    /// Returning early when nothing changes avoids re-tinting every reticle graphic on each frame
    /// of Update.
    /// </summary>
    private void SetGameplayFocusOverNavigationHotspot(bool isOverPath)
    {
        if (gameplayFocusOverNavigationHotspot == isOverPath)
        {
            return;
        }

        gameplayFocusOverNavigationHotspot = isOverPath;
        UpdateGameplayFocusIndicatorVisual();
    }

    /// <summary>
    /// Only available zones in gameplay view affect the count. An exit event with the count already
    /// at 0 leaves it at 0.
    /// </summary>
    private void SetGenericNavigationZoneHover(bool hovering, bool available)
    {
        if (showDebugHotspots || !available)
        {
            return;
        }

        hoveredGenericNavigationZoneCount = hovering
            ? hoveredGenericNavigationZoneCount + 1
            : Mathf.Max(0, hoveredGenericNavigationZoneCount - 1);
        UpdateGameplayFocusIndicatorVisual();
    }

    /// <summary>
    /// In touch mode there is no hover, so a selected left or right exit counts as lit by itself.
    /// Otherwise the nose must be over a lit path.
    /// </summary>
    private bool HasLitGameplayPathFocus()
    {
        if (showDebugHotspots)
        {
            return true;
        }

        if (selectedPath != null
            && selectedPath.IsGenericExit
            && ResolveGameplayControlMode() != GameplayControlMode.MouseFollowNose)
        {
            return true;
        }

        return gameplayFocusOverNavigationHotspot || hoveredGenericNavigationZoneCount > 0;
    }

    /// <summary>
    /// Debug view keeps its explicit selection, so this only clears in gameplay view.
    /// </summary>
    private void ClearGameplaySelection()
    {
        if (showDebugHotspots)
        {
            return;
        }

        selectedPath = null;
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// Runs every frame in gameplay view. A selected left or right exit is kept until hover, pan or
    /// zoom clears it. Nothing under the nose clears the selection. The same hotspot keeps its
    /// PendingPath, and a different one replaces it.
    /// </summary>
    private void RefreshFocusedPathSelection(bool announceMissingFocus = false)
    {
        if (showDebugHotspots || currentRoom == null)
        {
            SetGameplayFocusOverNavigationHotspot(false);
            return;
        }

        if (selectedPath != null && selectedPath.IsGenericExit)
        {
            SetGameplayFocusOverNavigationHotspot(false);
            return;
        }

        TaltelioHotspotData focusedHotspot = FindFocusedHotspot();
        SetGameplayFocusOverNavigationHotspot(IsNavigationHotspotAvailable(focusedHotspot));

        if (focusedHotspot == null)
        {
            if (selectedPath != null)
            {
                selectedPath = null;
                UpdateSelectedPathText();
                UpdateActionButtons();
            }

            if (announceMissingFocus)
            {
                SetStatus("No path or scented object is under the nose.");
            }

            return;
        }

        // Keeping the same object lets its Sniffed flag survive frame to frame while the nose
        // stays on one hotspot.
        if (IsSameHotspotPath(selectedPath, focusedHotspot))
        {
            return;
        }

        string label = ResolveGameplayHotspotLabel(focusedHotspot);
        // After moving away and back, the rebuilt path regains Sniffed through the unlocked key
        // set or the known-return rule in ApplyNavigationPathState.
        selectedPath = PendingPath.FromHotspot(
            label,
            focusedHotspot,
            focusedHotspot.ResolveIntensity(GetScentDefaultIntensity(focusedHotspot.ScentProfileId)));
        ApplyNavigationPathState(selectedPath);
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// Converts the nose's screen point to normalized background coordinates with a top-left
    /// origin. Among visible hotspots containing that point, the smallest region wins, so a small
    /// region inside a larger one takes priority; on equal areas the earlier entry is kept.
    /// </summary>
    private TaltelioHotspotData FindFocusedHotspot()
    {
        if (currentRoom == null || roomBackgroundImage == null)
        {
            return null;
        }

        Vector2 focusScreenPoint = GetGameplayFocusScreenPoint();
        RectTransform imageRect = roomBackgroundImage.rectTransform;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(imageRect, focusScreenPoint, null, out Vector2 localFocus))
        {
            return null;
        }

        Rect imageLocalRect = imageRect.rect;
        if (imageLocalRect.width <= 0f || imageLocalRect.height <= 0f)
        {
            return null;
        }

        float normalizedFocusX = Mathf.InverseLerp(imageLocalRect.xMin, imageLocalRect.xMax, localFocus.x);
        float normalizedFocusY = Mathf.InverseLerp(imageLocalRect.yMin, imageLocalRect.yMax, localFocus.y);
        float sampleX = normalizedFocusX;
        float sampleYFromBottom = 1f - normalizedFocusY;

        TaltelioHotspotData match = null;
        float bestArea = float.MaxValue;
        IReadOnlyList<TaltelioHotspotData> hotspots = currentRoom.Hotspots;
        for (int i = 0; i < hotspots.Count; i++)
        {
            TaltelioHotspotData hotspot = hotspots[i];
            if (hotspot == null || !ShouldShowHotspot(hotspot))
            {
                continue;
            }

            Rect region = hotspot.NormalizedScreenRegion;
            bool contains = sampleX >= region.x
                && sampleX <= region.x + region.width
                && sampleYFromBottom >= region.y
                && sampleYFromBottom <= region.y + region.height;
            if (!contains)
            {
                continue;
            }

            // The area is floored at 0.0001, so a zero-size region cannot undercut every real one.
            float area = Mathf.Max(0.0001f, region.width * region.height);
            if (area < bestArea)
            {
                bestArea = area;
                match = hotspot;
            }
        }

        return match;
    }

    /// <summary>
    /// Uses the reticle's actual world position, converted with a null camera. Without a reticle,
    /// the screen center plus the stored offset is used.
    /// </summary>
    private Vector2 GetGameplayFocusScreenPoint()
    {
        if (focusReticleRoot != null)
        {
            if (focusReticleTransform == null)
            {
                focusReticleTransform = focusReticleRoot.GetComponent<RectTransform>();
            }

            if (focusReticleTransform != null)
            {
                return RectTransformUtility.WorldToScreenPoint(null, focusReticleTransform.position);
            }
        }

        return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) + gameplayFocusOffset;
    }

    /// <summary>
    /// Commit entry point for taps, left clicks and Enter. It requires lit focus in gameplay view.
    /// Left and right exits commit directly once sniffed. A hotspot is re-read from under the nose,
    /// and a scent prop is sniffed instead of followed.
    /// </summary>
    private void CommitFocusedSelection()
    {
        if (!showDebugHotspots && !HasLitGameplayPathFocus())
        {
            ClearGameplaySelection();
            SetStatus("Move the nose over a lit path before following.");
            return;
        }

        if (selectedPath != null && selectedPath.IsGenericExit)
        {
            if (caseComplete || caseFailed)
            {
                return;
            }

            if (selectedPath.RequiresSniffBeforeChoice && !selectedPath.Sniffed)
            {
                SetStatus(showDebugHotspots ? $"{selectedPath.Label}: sniff before following." : "Sniff before following.");
                return;
            }

            CommitSelectedPath();
            return;
        }

        RefreshFocusedPathSelection(true);
        if (selectedPath == null || caseComplete || caseFailed)
        {
            return;
        }

        if (selectedPath.IsScentOnly)
        {
            SniffSelectedPath();
            return;
        }

        if (selectedPath.RequiresSniffBeforeChoice && !selectedPath.Sniffed)
        {
            SetStatus(showDebugHotspots ? $"{selectedPath.Label}: sniff before following." : "Sniff before following.");
            return;
        }

        CommitSelectedPath();
    }

    /// <summary>
    /// A path leading back to the previous room becomes a known return that needs no sniff. Other
    /// paths are marked sniffed when their key was unlocked earlier.
    /// </summary>
    private void ApplyNavigationPathState(PendingPath path)
    {
        if (path == null)
        {
            return;
        }

        if (IsImmediateReturnPath(path))
        {
            path.MarkAsKnownReturnRoute();
            return;
        }

        ApplyNavigationPathUnlockState(path);
    }

    private void ApplyNavigationPathUnlockState(PendingPath path)
    {
        if (IsNavigationPathUnlocked(path))
        {
            path.Sniffed = true;
        }
    }

    /// <summary>
    /// Scent props have no destination to return to, so they are never treated as return routes.
    /// </summary>
    private bool IsImmediateReturnPath(PendingPath path)
    {
        return path != null
            && !path.IsScentOnly
            && IsImmediatePreviousRoom(path.DestinationRoomId);
    }

    private bool IsImmediatePreviousRoom(string destinationRoomId)
    {
        return roomHistory.Count > 0
            && !string.IsNullOrWhiteSpace(destinationRoomId)
            && string.Equals(Normalize(destinationRoomId), Normalize(roomHistory.Peek()), StringComparison.OrdinalIgnoreCase);
    }

    private bool IsNavigationPathUnlocked(PendingPath path)
    {
        string pathKey = BuildNavigationPathKey(path);
        return !string.IsNullOrEmpty(pathKey) && unlockedNavigationPathKeys.Contains(pathKey);
    }

    private void MarkNavigationPathUnlocked(PendingPath path)
    {
        string pathKey = BuildNavigationPathKey(path);
        if (!string.IsNullOrEmpty(pathKey))
        {
            unlockedNavigationPathKeys.Add(pathKey);
        }
    }

    /// <summary>
    /// Key fields are current room, source kind, identity, destination, scent and the final flag,
    /// for example "Hall|exit|Left|Cellar|Smoke|". The key uses currentRoom, so it has to be built
    /// while the path's room is current. A blank identity falls back to the destination ID.
    /// </summary>
    private string BuildNavigationPathKey(PendingPath path)
    {
        if (path == null || path.IsScentOnly || currentRoom == null)
        {
            return string.Empty;
        }

        string currentRoomId = Normalize(currentRoom.RoomId);
        string pathIdentity = path.IsGenericExit ? Normalize(path.Label) : Normalize(path.HotspotId);
        if (string.IsNullOrEmpty(pathIdentity))
        {
            pathIdentity = Normalize(path.DestinationRoomId);
        }

        string sourceKind = path.IsGenericExit ? "exit" : "hotspot";
        return string.Join("|",
            currentRoomId,
            sourceKind,
            pathIdentity,
            Normalize(path.DestinationRoomId),
            Normalize(path.ScentProfileId),
            path.IsFinalHideoutCandidate ? "final" : string.Empty);
    }

    /// <summary>
    /// Matches a Back path whose destination is still the top of the history stack.
    /// </summary>
    private bool IsSameBackExitPath(PendingPath path)
    {
        if (path == null || !path.ReturnToPreviousRoom || roomHistory.Count == 0)
        {
            return false;
        }

        return string.Equals(Normalize(path.DestinationRoomId), Normalize(roomHistory.Peek()), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A path matches a hotspot when type, ID, destination, scent and final flag are all equal. A
    /// known return path has its scent blanked, so scent is ignored for it; otherwise the per-frame
    /// refresh would rebuild it every frame.
    /// </summary>
    private bool IsSameHotspotPath(PendingPath path, TaltelioHotspotData hotspot)
    {
        if (path == null || hotspot == null)
        {
            return false;
        }

        bool scentMatches = string.Equals(
            Normalize(path.ScentProfileId),
            Normalize(hotspot.ScentProfileId),
            StringComparison.OrdinalIgnoreCase)
            || ShouldIgnoreScentForKnownReturnPath(path);

        return path.InteractionType == hotspot.InteractionType
               && string.Equals(Normalize(path.HotspotId), Normalize(hotspot.HotspotId), StringComparison.OrdinalIgnoreCase)
               && string.Equals(Normalize(path.DestinationRoomId), Normalize(hotspot.DestinationRoomId), StringComparison.OrdinalIgnoreCase)
               && scentMatches
               && path.IsFinalHideoutCandidate == hotspot.IsFinalHideoutCandidate;
    }

    /// <summary>
    /// Matches only left or right exit paths. It compares destination, scent (ignored for known
    /// returns) and the return flag, but not the exit's label.
    /// </summary>
    private bool IsSameGenericExitPath(PendingPath path, TaltelioGenericExitData exitData)
    {
        if (path == null || exitData == null || !path.IsGenericExit)
        {
            return false;
        }

        bool scentMatches = string.Equals(
            Normalize(path.ScentProfileId),
            Normalize(exitData.ScentProfileId),
            StringComparison.OrdinalIgnoreCase)
            || ShouldIgnoreScentForKnownReturnPath(path);

        return string.Equals(Normalize(path.DestinationRoomId), Normalize(exitData.DestinationRoomId), StringComparison.OrdinalIgnoreCase)
               && scentMatches
               && path.ReturnToPreviousRoom == exitData.ReturnToPreviousRoom;
    }

    private bool ShouldIgnoreScentForKnownReturnPath(PendingPath path)
    {
        return path != null
            && !path.RequiresSniffBeforeChoice
            && IsImmediatePreviousRoom(path.DestinationRoomId);
    }

    /// <summary>
    /// Returns null when the history is empty. Otherwise it builds a path to the top room ID
    /// without removing it; only ReturnToPreviousRoom pops it.
    /// </summary>
    private PendingPath CreateBackPendingPath()
    {
        if (roomHistory.Count == 0)
        {
            return null;
        }

        return PendingPath.FromBackExit("Back", roomHistory.Peek());
    }

    /// <summary>
    /// Called on pan and zoom in gameplay view, because changing the view makes a hover-based exit
    /// selection stale.
    /// </summary>
    private void ClearGameplayGenericExitSelection()
    {
        if (showDebugHotspots || selectedPath == null || !selectedPath.IsGenericExit)
        {
            return;
        }

        selectedPath = null;
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    private string ResolveGameplayHotspotLabel(TaltelioHotspotData hotspot)
    {
        if (hotspot == null)
        {
            return "Focused spot";
        }

        if (!string.IsNullOrWhiteSpace(hotspot.PlayerFacingLabel))
        {
            return hotspot.PlayerFacingLabel.Trim();
        }

        if (!string.IsNullOrWhiteSpace(hotspot.InternalLabel))
        {
            return hotspot.InternalLabel.Trim();
        }

        return GetFallbackHotspotLabel(hotspot);
    }

    private static bool IsScentOnlyHotspot(TaltelioHotspotData hotspot)
    {
        return hotspot != null && hotspot.InteractionType == TaltelioHotspotInteractionType.ScentProp;
    }

    /// <summary>
    /// A navigation hotspot counts as available when it has a destination or is a final-hideout
    /// candidate. Null input and scent props are never available.
    /// </summary>
    private static bool IsNavigationHotspotAvailable(TaltelioHotspotData hotspot)
    {
        if (hotspot == null || IsScentOnlyHotspot(hotspot))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(hotspot.DestinationRoomId) || hotspot.IsFinalHideoutCandidate;
    }

    private static string GetFallbackHotspotLabel(TaltelioHotspotData hotspot)
    {
        if (!IsScentOnlyHotspot(hotspot))
        {
            return "Focused path";
        }

        return "Scented object";
    }

    /// <summary>
    /// The order matters here. A mistake is counted and the failure check runs before any move, so
    /// a wrong path that reaches the limit fails without entering its room. Example: limit 3, two
    /// mistakes so far, and a wrong path makes 3 and ends the case.
    /// </summary>
    private void CommitSelectedPath()
    {
        PendingPath path = selectedPath;
        if (path == null)
        {
            return;
        }

        if (path.IsScentOnly)
        {
            SetStatus(showDebugHotspots
                ? $"{path.Label}: scented object only, no path to follow."
                : "That scent has no path to follow.");
            UpdateActionButtons();
            return;
        }

        bool wasMistake = IsMistake(path);
        if (wasMistake)
        {
            mistakeCount++;
        }

        UpdateCounters();

        if (HasFailedByMistakes())
        {
            this.FailCase("Too many wrong paths. Miasma escaped.");
            return;
        }

        // IsMistake never counts a return path, so Back only pops history.
        if (path.ReturnToPreviousRoom)
        {
            ReturnToPreviousRoom();
            return;
        }

        // Forward moves push the current room onto the history and play the travel sound. The
        // status is set afterwards unless the destination ended the case.
        if (!string.IsNullOrWhiteSpace(path.DestinationRoomId))
        {
            string choicePrefix = wasMistake ? "Wrong path." : "Correct trail.";
            ShowRoom(path.DestinationRoomId, true, path.Label, true);
            if (!caseComplete && !caseFailed)
            {
                SetStatus(showDebugHotspots
                    ? choicePrefix + $" {path.Label} chosen."
                    : "Path followed.");
            }
            return;
        }

        // Without a destination, a final-hideout candidate or a choice made inside a final room
        // wins the case unless it was a mistake. A wrong hideout is still counted toward the
        // mistake limit above.
        if (path.IsFinalHideoutCandidate || IsFinalRoom(currentRoom))
        {
            if (wasMistake)
            {
                SetStatus(showDebugHotspots
                    ? $"{path.Label}: wrong hiding spot."
                    : "Not the right hiding spot.");
            }
            else
            {
                this.CompleteCase("Crown recovered. Prototype case complete.");
            }

            return;
        }

        SetStatus(showDebugHotspots
            ? $"{path.Label} has no destination."
            : "That path is not connected yet.");
        UpdateActionButtons();
    }

    /// <summary>
    /// History is popped before ShowRoom, and ShowRoom is told not to push, so going back shrinks
    /// the history. If the popped ID is missing from the lookup, the entry is gone and the current
    /// room stays.
    /// </summary>
    private void ReturnToPreviousRoom()
    {
        if (roomHistory.Count == 0)
        {
            SetStatus("No previous room in history.");
            DrawCurrentRoom();
            return;
        }

        string previousRoomId = roomHistory.Pop();
        ShowRoom(previousRoomId, false, "Back", true);

        if (!caseComplete && !caseFailed)
        {
            SetStatus("Returned to the previous room. Back does not count as a mistake.");
        }
    }

    /// <summary>
    /// Resolves the profile ID to its odor key and asset and asks the ConnectionManager to play it.
    /// The result says whether the sniff counts as done: true for an unassigned ID, a missing
    /// profile, or playback turned off; otherwise it is the dispatch result or
    /// allowNavigationWithoutDevice.
    /// </summary>
    private bool PlayScentProfile(
        string scentProfileId,
        float intensity,
        string sourceLabel,
        bool forceFullIntensity,
        bool countAsSniff)
    {
        string normalizedScentProfileId = Normalize(scentProfileId);
        if (string.IsNullOrEmpty(normalizedScentProfileId))
        {
            SetStatus(showDebugHotspots
                ? $"{sourceLabel}: no scent profile assigned."
                : "No scent is assigned here.");
            UpdateCounters();
            return true;
        }

        // The sniff is counted after the blank-ID check but before the profile lookup, so a
        // counted sniff on a missing profile still uses up one sniff.
        if (countAsSniff)
        {
            sniffCount++;
        }
        UpdateCounters();

        if (!scentsById.TryGetValue(normalizedScentProfileId, out TaltelioScentProfileData scentProfile) || scentProfile == null)
        {
            SetStatus(showDebugHotspots
                ? $"{sourceLabel}: missing scent profile '{scentProfileId}'."
                : "This scent is not configured yet.");
            return true;
        }

        // Forced full intensity gives 1, for example for target reminders. Other values are
        // clamped to 0–1.
        float resolvedIntensity = Mathf.Clamp01(forceFullIntensity ? 1f : intensity);

        if (!playScentOnSniff)
        {
            SetStatus(showDebugHotspots
                ? $"{sourceLabel}: scent '{scentProfile.OdorKey}' resolved at intensity {resolvedIntensity:0.00}."
                : "Scent sampled.");
            return true;
        }

        if (odorCatalog == null)
        {
            odorCatalog = FindFirstObjectByType<OdorCatalogDatabase>(FindObjectsInactive.Include);
        }

        if (odorCatalog == null || !odorCatalog.TryGetOdorAsset(scentProfile.OdorKey, out OdorAsset odorAsset) || odorAsset == null)
        {
            SetStatus(showDebugHotspots
                ? $"{sourceLabel}: no OdorAsset resolved for '{scentProfile.OdorKey}'."
                : "This scent is not available yet.");
            return allowNavigationWithoutDevice;
        }

        // Playback is sent only when a ConnectionManager instance exists and reports it can accept
        // another odor command. Otherwise the status names the reason in debug view.
        ConnectionManager connectionManager = ConnectionManager.instance;
        if (connectionManager == null || !connectionManager.CanAcceptNextOdorCommand)
        {
            string reason = connectionManager == null ? "no ConnectionManager" : "device not ready";
            if (allowNavigationWithoutDevice)
            {
                SetStatus(showDebugHotspots
                    ? $"{sourceLabel}: scent '{scentProfile.OdorKey}' ready, skipped playback ({reason})."
                    : "Scent sampled.");
            }
            else
            {
                SetStatus(showDebugHotspots
                    ? $"{sourceLabel}: blocked because {reason}."
                    : "Scent device is not ready.");
            }

            return allowNavigationWithoutDevice;
        }

        bool dispatched = connectionManager.PlayOdorNormalized(odorAsset, resolvedIntensity);
        SetStatus(showDebugHotspots
            ? dispatched
                ? $"{sourceLabel}: played '{scentProfile.OdorKey}' at {resolvedIntensity:0.00}."
                : $"{sourceLabel}: PlayOdorNormalized was not dispatched."
            : dispatched ? "Scent sampled." : "Scent did not play.");
        return dispatched || allowNavigationWithoutDevice;
    }

    /// <summary>
    /// Safe to call repeatedly: missing sources are added once, and the loop and playOnAwake flags
    /// are reapplied each time.
    /// </summary>
    private void EnsureAudioSources()
    {
        if (roomAudioSource == null)
        {
            roomAudioSource = gameObject.AddComponent<AudioSource>();
        }

        roomAudioSource.playOnAwake = false;
        roomAudioSource.loop = true;

        if (sfxAudioSource == null)
        {
            sfxAudioSource = gameObject.AddComponent<AudioSource>();
        }

        sfxAudioSource.playOnAwake = false;
        sfxAudioSource.loop = false;
    }

    /// <summary>
    /// Stops and clears the loop when the room has no clip or room audio is off. A clip that is
    /// already playing is not restarted, so rooms sharing a loop continue without a break, though
    /// the room's volume is still applied.
    /// </summary>
    private void PlayCurrentRoomAudioLoop()
    {
        EnsureAudioSources();

        if (roomAudioSource == null)
        {
            return;
        }

        AudioClip clip = playRoomAudio && currentRoom != null ? currentRoom.RoomAudioLoop : null;
        if (clip == null)
        {
            roomAudioSource.Stop();
            roomAudioSource.clip = null;
            return;
        }

        roomAudioSource.loop = true;
        roomAudioSource.volume = Mathf.Clamp01(currentRoom.RoomAudioVolume);
        if (roomAudioSource.clip == clip && roomAudioSource.isPlaying)
        {
            return;
        }

        roomAudioSource.clip = clip;
        roomAudioSource.Play();
    }

    private void StopRoomAudioLoop()
    {
        if (roomAudioSource == null)
        {
            return;
        }

        roomAudioSource.Stop();
        roomAudioSource.clip = null;
    }

    /// <summary>
    /// Plays the assigned sniff clip, or the generated tone when none is set, as a one-shot at the
    /// clamped volume.
    /// </summary>
    private void PlaySniffSound()
    {
        if (!playSniffSoundEffect)
        {
            return;
        }

        EnsureAudioSources();
        AudioClip clip = sniffSoundEffect != null ? sniffSoundEffect : GetGeneratedSniffPlaceholderClip();

        if (sfxAudioSource != null && clip != null)
        {
            sfxAudioSource.PlayOneShot(clip, Mathf.Clamp01(sniffSoundEffectVolume));
        }
    }

    private void PlayTravelSound()
    {
        if (!playTravelSoundEffect || travelSoundEffect == null)
        {
            return;
        }

        EnsureAudioSources();

        if (sfxAudioSource != null)
        {
            sfxAudioSource.PlayOneShot(travelSoundEffect, Mathf.Clamp01(travelSoundEffectVolume));
        }
    }

    /// <summary>
    /// Generates 44100 × 0.35 = 15435 mono samples: a 95 Hz sine at 0.22 plus a 310 Hz sine at
    /// 0.04, faded linearly from full to silent. The peak stays under 0.26, and the clip is created
    /// once and cached.
    /// </summary>
    private AudioClip GetGeneratedSniffPlaceholderClip()
    {
        if (generatedSniffPlaceholderClip != null)
        {
            return generatedSniffPlaceholderClip;
        }

        const int sampleRate = 44100;
        const float duration = 0.35f;
        int sampleCount = Mathf.CeilToInt(sampleRate * duration);
        float[] samples = new float[sampleCount];

        for (int i = 0; i < sampleCount; i++)
        {
            float time = i / (float)sampleRate;
            float envelope = Mathf.Clamp01(1f - (time / duration));
            float tone = Mathf.Sin(time * Mathf.PI * 2f * 95f) * 0.22f;
            float harmonic = Mathf.Sin(time * Mathf.PI * 2f * 310f) * 0.04f;
            samples[i] = (tone + harmonic) * envelope;
        }

        generatedSniffPlaceholderClip = AudioClip.Create("Taltelio Sniff Placeholder", sampleCount, 1, sampleRate, false);
        generatedSniffPlaceholderClip.SetData(samples, 0);
        return generatedSniffPlaceholderClip;
    }

    /// <summary>
    /// Plays the room's ambient profile at its default intensity, without counting a sniff, and
    /// only on a live case.
    /// </summary>
    private void PlayCurrentRoomAmbientScent()
    {
        if (!playAmbientScentOnRoomEntry || currentRoom == null || caseComplete || caseFailed)
        {
            return;
        }

        string scentProfileId = currentRoom.AmbientScentProfileId;
        if (string.IsNullOrWhiteSpace(scentProfileId))
        {
            return;
        }

        PlayScentProfile(scentProfileId, GetScentDefaultIntensity(scentProfileId), "Room ambience", false, false);
    }

    /// <summary>
    /// Return paths and scent props are never mistakes. On a fixed route, any destination other
    /// than the next route room is a mistake. Otherwise a manual Mistake penalty counts, and then a
    /// navigation path flagged as unable to be correct counts.
    /// </summary>
    private bool IsMistake(PendingPath path)
    {
        if (path == null || path.ReturnToPreviousRoom || path.IsScentOnly)
        {
            return false;
        }

        // Example: route [A, B, C] while standing in A. Choosing B is correct and choosing C is a
        // mistake, whatever the path's own flags say.
        if (caseData != null && caseData.UseFixedRoute)
        {
            string expectedDestination = GetExpectedFixedRouteDestination();
            if (!string.IsNullOrEmpty(expectedDestination) && !string.IsNullOrEmpty(path.DestinationRoomId))
            {
                return !string.Equals(
                    Normalize(path.DestinationRoomId),
                    expectedDestination,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        if (path.ManualPenaltyType == TaltelioPenaltyType.Mistake)
        {
            return true;
        }

        return path.HasCorrectPathFlag && !path.CanBeCorrectPath;
    }

    /// <summary>
    /// Returns the room after the first route entry matching the current room. It returns empty for
    /// the last route room or a room not on the route, which lets IsMistake fall back to the path
    /// flags.
    /// </summary>
    private string GetExpectedFixedRouteDestination()
    {
        if (caseData == null || currentRoom == null || caseData.FixedRouteRoomIds == null)
        {
            return string.Empty;
        }

        string currentRoomId = Normalize(currentRoom.RoomId);
        IReadOnlyList<string> fixedRoute = caseData.FixedRouteRoomIds;
        for (int i = 0; i < fixedRoute.Count - 1; i++)
        {
            if (string.Equals(Normalize(fixedRoute[i]), currentRoomId, StringComparison.OrdinalIgnoreCase))
            {
                return Normalize(fixedRoute[i + 1]);
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Always false unless enforcement is on and the case has a positive sniff limit. With a limit
    /// of 5, the check is true from the fifth counted sniff on.
    /// </summary>
    private bool HasReachedSniffLimit()
    {
        if (!enforceSniffLimit || caseData == null || caseData.SniffLimit <= 0)
        {
            return false;
        }

        return sniffCount >= caseData.SniffLimit;
    }

    /// <summary>
    /// A negative limit never fails. A limit of 0 fails on the first mistake, and a positive limit
    /// fails once the count reaches it.
    /// </summary>
    private bool HasFailedByMistakes()
    {
        if (caseData == null || caseData.MistakeLimit < 0)
        {
            return false;
        }

        if (caseData.MistakeLimit == 0)
        {
            return mistakeCount > 0;
        }

        return mistakeCount >= caseData.MistakeLimit;
    }

    /// <summary>
    /// Falls back to intensity 1 when the ID is blank or no profile matches.
    /// </summary>
    private float GetScentDefaultIntensity(string scentProfileId)
    {
        string normalized = Normalize(scentProfileId);
        if (!string.IsNullOrEmpty(normalized) &&
            scentsById.TryGetValue(normalized, out TaltelioScentProfileData scentProfile) &&
            scentProfile != null)
        {
            return scentProfile.DefaultIntensity;
        }

        return 1f;
    }

    /// <summary>
    /// A room is final when its own flag is set or its trimmed ID is in the case's final room list,
    /// compared without regard to case.
    /// </summary>
    private bool IsFinalRoom(TaltelioRoomData room)
    {
        if (room == null)
        {
            return false;
        }

        if (room.FinalRoom)
        {
            return true;
        }

        if (caseData == null || caseData.FinalRoomIds == null)
        {
            return false;
        }

        string roomId = Normalize(room.RoomId);
        for (int i = 0; i < caseData.FinalRoomIds.Count; i++)
        {
            if (string.Equals(roomId, Normalize(caseData.FinalRoomIds[i]), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The end flag is set first, so the control and terminal updates that follow already see the
    /// case as over and hide the reticle and meter.
    /// </summary>
    private void CompleteCase(string message)
    {
        caseComplete = true;
        selectedPath = null;
        SetStatus(message);
        SetInteractiveControls(false);
        ShowTerminalScreen("Case Solved", message, true);
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// Mirrors CompleteCase with the failure flag and a "Game Over" terminal.
    /// </summary>
    private void FailCase(string message)
    {
        caseFailed = true;
        selectedPath = null;
        SetStatus(message);
        SetInteractiveControls(false);
        ShowTerminalScreen("Game Over", message, false);
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// Brings the terminal panel to the front with a green title on success or a red one on
    /// failure, plus the final sniff and mistake tallies. Without a panel, only the view-mode
    /// controls are refreshed.
    /// </summary>
    private void ShowTerminalScreen(string title, string message, bool success)
    {
        if (terminalPanel == null)
        {
            ApplyViewModeControls();
            return;
        }

        terminalPanel.SetActive(true);
        terminalPanel.transform.SetAsLastSibling();

        if (terminalTitleText != null)
        {
            terminalTitleText.text = title;
            terminalTitleText.color = success
                ? new Color(0.58f, 1f, 0.72f, 1f)
                : new Color(1f, 0.64f, 0.58f, 1f);
        }

        if (terminalBodyText != null)
        {
            int sniffLimit = caseData != null ? caseData.SniffLimit : 0;
            int mistakeLimit = caseData != null ? caseData.MistakeLimit : 0;
            terminalBodyText.text =
                $"{message}\n\nSniffs: {sniffCount}/{FormatUnlimited(sniffLimit)}\n" +
                $"Mistakes: {mistakeCount}/{FormatUnlimited(mistakeLimit)}";
        }

        if (terminalRestartButton != null)
        {
            terminalRestartButton.interactable = caseData != null;
        }

        ClearGameplaySelection();
        ApplyViewModeControls();
    }

    /// <summary>
    /// Also refreshes the view-mode controls, so the reticle and meter reappear when a live room
    /// exists.
    /// </summary>
    private void HideTerminalScreen()
    {
        if (terminalPanel != null)
        {
            terminalPanel.SetActive(false);
        }

        ApplyViewModeControls();
    }

    /// <summary>
    /// Even when enabled, the back, left and right buttons stay disabled unless their route exists.
    /// </summary>
    private void SetInteractiveControls(bool interactable)
    {
        SetGenericButtonsInteractable(interactable);

        for (int i = 0; i < activeHotspotButtons.Count; i++)
        {
            if (activeHotspotButtons[i] != null)
            {
                activeHotspotButtons[i].interactable = interactable;
            }
        }
    }

    private void SetGenericButtonsInteractable(bool interactable)
    {
        if (backButton != null)
        {
            backButton.interactable = interactable && roomHistory.Count > 0;
        }

        if (leftButton != null)
        {
            leftButton.interactable = interactable && IsGenericExitAvailable(currentRoom != null ? currentRoom.LeftExit : null);
        }

        if (rightButton != null)
        {
            rightButton.interactable = interactable && IsGenericExitAvailable(currentRoom != null ? currentRoom.RightExit : null);
        }
    }

    /// <summary>
    /// In gameplay view the text object is hidden and emptied.
    /// </summary>
    private void UpdateSelectedPathText()
    {
        if (selectedPathText == null)
        {
            return;
        }

        selectedPathText.gameObject.SetActive(showDebugHotspots);
        if (!showDebugHotspots)
        {
            selectedPathText.text = string.Empty;
            return;
        }

        selectedPathText.text = selectedPath == null
            ? "Selected path: none"
            : $"Selected path: {selectedPath.Label}";
    }

    /// <summary>
    /// Sniff is enabled only for a path that needs a sniff, and a counted sniff also needs the
    /// limit not yet reached. Choose needs a committable, sniffed path. The target button follows
    /// the reminder limit, where zero or below means unlimited.
    /// </summary>
    private void UpdateActionButtons()
    {
        bool canInteractWithPath = selectedPath != null && !caseComplete && !caseFailed && !waitingForIntroCutscene;

        if (sniffButton != null)
        {
            sniffButton.interactable = canInteractWithPath
                && selectedPath.RequiresSniffBeforeChoice
                && (!selectedPath.CountsAsSniff || !HasReachedSniffLimit());
        }

        if (chooseButton != null)
        {
            chooseButton.interactable = canInteractWithPath
                && selectedPath.CanCommit
                && selectedPath.Sniffed;
        }

        if (targetScentButton != null)
        {
            int limit = caseData != null ? caseData.TargetReminderLimit : 0;
            targetScentButton.interactable = !caseComplete
                && !caseFailed
                && !waitingForIntroCutscene
                && caseData != null
                && (limit <= 0 || targetReminderCount < limit);
        }

        if (restartButton != null)
        {
            restartButton.interactable = caseData != null;
        }

        UpdateCounters();
    }

    /// <summary>
    /// Drops the room and selection and redraws every element as empty, including disabled
    /// navigation zones and stopped room audio.
    /// </summary>
    private void ClearRoomView()
    {
        currentRoom = null;
        selectedPath = null;
        ClearHotspots();
        UpdateRoomHeader();
        UpdateCounters();
        UpdateBackground();
        ConfigureBackButton();
        ConfigureGenericExitButton(leftButton, null, "Left");
        ConfigureGenericExitButton(rightButton, null, "Right");
        StopRoomAudioLoop();
        UpdateSelectedPathText();
        UpdateActionButtons();
    }

    /// <summary>
    /// Destroy takes effect at the end of the frame, but the list is cleared at once so no stale
    /// button is enabled later.
    /// </summary>
    private void ClearHotspots()
    {
        for (int i = activeHotspotButtons.Count - 1; i >= 0; i--)
        {
            Button button = activeHotspotButtons[i];
            if (button != null)
            {
                Destroy(button.gameObject);
            }
        }

        activeHotspotButtons.Clear();
    }

    /// <summary>
    /// Builds the follow instruction for the active control mode. Mouse-follow text names the click
    /// and key bindings, and touch text names the tapped target.
    /// </summary>
    private string GetFollowActionPrompt(string targetLabel, bool includeMatchClause)
    {
        if (ResolveGameplayControlMode() == GameplayControlMode.MouseFollowNose)
        {
            return includeMatchClause
                ? "Left click or press Enter to follow if it matches the crown trail, or right click/Space to sniff again."
                : "Left click or press Enter to follow, or right click/Space to sniff again.";
        }

        return includeMatchClause
            ? $"Tap {targetLabel} to follow if it matches the crown trail."
            : $"Tap {targetLabel} to follow.";
    }

    /// <summary>
    /// Every status message is also written to the Unity log with this component as its context.
    /// </summary>
    private void SetStatus(string message)
    {
        if (statusText != null)
        {
            statusText.text = message;
        }

        Debug.Log("[TaltelioTrailRuntime] " + message, this);
    }

    /// <summary>
    /// Setting the current value again does nothing. A real switch resets zoom (1 in debug) and
    /// redraws the room, so hotspot visuals, clickability and zones match the new view.
    /// </summary>
    public void SetDebugHotspotVisibility(bool visible)
    {
        if (showDebugHotspots == visible)
        {
            return;
        }

        showDebugHotspots = visible;
        ResetGameplayViewTransform();
        DrawCurrentRoom();
        SetStatus(visible ? "Debug view enabled." : GetGameplayModeStatusPrompt());
    }

    private string GetGameplayModeStatusPrompt()
    {
        return ResolveGameplayControlMode() == GameplayControlMode.MouseFollowNose
            ? "Gameplay view enabled. Move the nose over a path or scented object, right click or Space to sniff, then left click or Enter to follow paths."
            : "Gameplay view enabled. Drag or pinch the scene until the nose is over a path, tap Sniff Here, then tap the path or arrow to follow.";
    }

    private static void SetButtonText(Button button, string text)
    {
        if (button == null)
        {
            return;
        }

        TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
        if (label != null)
        {
            label.text = text;
        }
    }

    /// <summary>
    /// Trims the value and maps null or all-whitespace to empty. IDs are normalized this way before
    /// every lookup and comparison.
    /// </summary>
    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// 0 is shown as "Unlimited", negative values as "Invalid", and positive values as the number.
    /// </summary>
    private static string FormatUnlimited(int limit)
    {
        if (limit == 0)
        {
            return "Unlimited";
        }

        return limit < 0 ? "Invalid" : limit.ToString();
    }

    private enum GameplayControlMode
    {
        Auto,
        TouchPanNose,
        MouseFollowNose
    }

    private enum NavigationZonePlacement
    {
        Left,
        Right,
        Back
    }

    /// <summary>
    /// A snapshot of one selectable path built by the factory methods. Only Sniffed can change from
    /// outside, while MarkAsKnownReturnRoute changes the rest internally.
    /// </summary>
    private sealed class PendingPath
    {
        public string Label { get; private set; }
        public string HotspotId { get; private set; }
        public string DestinationRoomId { get; private set; }
        public string ScentProfileId { get; private set; }
        public float Intensity { get; private set; }
        public TaltelioHotspotInteractionType InteractionType { get; private set; }
        public bool ReturnToPreviousRoom { get; private set; }
        public bool IsFinalHideoutCandidate { get; private set; }
        public bool IsGenericExit { get; private set; }
        public bool CanBeCorrectPath { get; private set; }
        public bool HasCorrectPathFlag { get; private set; }
        public TaltelioPenaltyType ManualPenaltyType { get; private set; }
        /// <summary>
        /// Scent props are identified by interaction type alone. CanCommit and CountsAsSniff are
        /// simply its opposite.
        /// </summary>
        public bool IsScentOnly => InteractionType == TaltelioHotspotInteractionType.ScentProp;
        public bool CanCommit => !IsScentOnly;
        public bool CountsAsSniff => !IsScentOnly;
        /// <summary>
        /// Every path needs a sniff unless built by FromBackExit or changed by
        /// MarkAsKnownReturnRoute.
        /// </summary>
        public bool RequiresSniffBeforeChoice { get; private set; } = true;
        public bool Sniffed { get; set; }

        /// <summary>
        /// HasCorrectPathFlag is always set, so the exit's CanBeCorrectPath decides a mistake when
        /// no fixed route or manual penalty applies.
        /// </summary>
        public static PendingPath FromGenericExit(string label, TaltelioGenericExitData exitData, float intensity)
        {
            return new PendingPath
            {
                Label = label,
                DestinationRoomId = exitData.DestinationRoomId,
                ScentProfileId = exitData.ScentProfileId,
                Intensity = Mathf.Clamp01(intensity),
                InteractionType = TaltelioHotspotInteractionType.NavigationPath,
                ReturnToPreviousRoom = exitData.ReturnToPreviousRoom,
                IsGenericExit = true,
                CanBeCorrectPath = exitData.CanBeCorrectPath,
                HasCorrectPathFlag = true,
                ManualPenaltyType = exitData.PenaltyType
            };
        }

        /// <summary>
        /// Back has no scent, needs no sniff, and is already sniffed, so it can be committed at
        /// once.
        /// </summary>
        public static PendingPath FromBackExit(string label, string destinationRoomId)
        {
            return new PendingPath
            {
                Label = label,
                DestinationRoomId = destinationRoomId,
                ScentProfileId = string.Empty,
                Intensity = 0f,
                InteractionType = TaltelioHotspotInteractionType.NavigationPath,
                ReturnToPreviousRoom = true,
                IsGenericExit = true,
                CanBeCorrectPath = true,
                HasCorrectPathFlag = true,
                ManualPenaltyType = TaltelioPenaltyType.None,
                RequiresSniffBeforeChoice = false,
                Sniffed = true
            };
        }

        /// <summary>
        /// The correct-path flag counts only for NavigationPath hotspots. Other types are judged by
        /// fixed route or manual penalty only.
        /// </summary>
        public static PendingPath FromHotspot(string label, TaltelioHotspotData hotspot, float intensity)
        {
            return new PendingPath
            {
                Label = label,
                HotspotId = hotspot.HotspotId,
                DestinationRoomId = hotspot.DestinationRoomId,
                ScentProfileId = hotspot.ScentProfileId,
                Intensity = Mathf.Clamp01(intensity),
                InteractionType = hotspot.InteractionType,
                IsFinalHideoutCandidate = hotspot.IsFinalHideoutCandidate,
                CanBeCorrectPath = hotspot.CanBeCorrectPath,
                HasCorrectPathFlag = hotspot.InteractionType == TaltelioHotspotInteractionType.NavigationPath,
                ManualPenaltyType = hotspot.PenaltyType
            };
        }

        /// <summary>
        /// Clearing the scent and sniff requirement lets a route back to the previous room be
        /// followed without sampling. IsSameHotspotPath and IsSameGenericExitPath then ignore the
        /// blank scent.
        /// </summary>
        public void MarkAsKnownReturnRoute()
        {
            ScentProfileId = string.Empty;
            Intensity = 0f;
            RequiresSniffBeforeChoice = false;
            Sniffed = true;
        }
    }
}
