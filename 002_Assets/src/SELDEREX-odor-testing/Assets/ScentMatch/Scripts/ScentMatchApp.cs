/*
 * Runs a memory pairs game in which each card releases a scent when flipped, and players match
 * cards by smell and, depending on mode, by a shown name or hint. OnEnable forces landscape on
 * mobile and subscribes to device readiness, then InitUI binds the UI Toolkit elements and shows
 * the home view. StartGame picks scents from the catalog, deals and shuffles two cards per scent,
 * and switches to the game view. Each flip plays a scent and starts CooldownRoutine, which blocks
 * input until the sniff time passes and then calls EvaluateMatch for the second card of a turn.
 * The last match calls ShowResults, which saves a per-mode best score, plays a reward scent and
 * starts the confetti coroutines; exiting restores portrait before loading the main scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class ScentMatchApp : MonoBehaviour
{
    /// <summary>
    /// Raised from HandleExitPressed before the scene check, so subscribers hear of the exit even
    /// when the scene load then fails.
    /// </summary>
    public event Action OnExitRequested;

    /// <summary>
    /// Falls back to the UIDocument on this GameObject when left unassigned in the inspector.
    /// </summary>
    [SerializeField] private UIDocument uiDocument;
    /// <summary>
    /// Source of the scents dealt into each game and of the reward scent; when it is null
    /// GetGameScents returns an empty list.
    /// </summary>
    [SerializeField] private OdorCatalogDatabase odorCatalog;

    // ── Odor settings ──
    private const float MinSniffTime = 2f;
    /// <summary>
    /// Upper bound on a whole cooldown, counted from the start of the sniff; CooldownRoutine waits
    /// at most MaxCooldownTime minus MinSniffTime, 10 - 2 = 8 seconds, for the device after the
    /// sniff bar fills.
    /// </summary>
    private const float MaxCooldownTime = 10f;

    /// <summary>
    /// Intensity passed with every card scent, both to the debug overlay and to the connected
    /// device.
    /// </summary>
    private const float ScentIntensity = 200f;
    /// <summary>
    /// Intensity for the one-off scent played when the results view opens.
    /// </summary>
    private const float RewardScentIntensity = 180f;

    /// <summary>
    /// CooldownRoutine draws one of these at random and shows it for the whole sniff bar.
    /// </summary>
    private static readonly string[] CooldownMessages = new[]
    {
        "Breathe in the scent…",
        "What does it remind you of?",
        "Focus on the aroma…",
        "Clear your nose…",
        "Take a moment…"
    };

    /// <summary>
    /// Seconds a mismatched pair stays face up before MismatchRoutine turns both cards back down.
    /// </summary>
    private const float MismatchDisplayTime = 1.5f;

    // ── Grid ──
    private const int GridPairs = 8;
    /// <summary>
    /// Cards per row; BuildGrid derives the row count and the percent sizes of each card from it.
    /// </summary>
    private const int GridColumns = 4;

    // ── Scoring ──
    private const int PointsMaster = 50;
    /// <summary>
    /// Points for each matched pair in Explorer mode, where the card shows its name on flip.
    /// </summary>
    private const int PointsExplorer = 25;
    /// <summary>
    /// Points for each matched pair in Discovery mode, which shows both name and hint; a full
    /// 8-pair game without re-smells scores 80 here, 200 in Explorer and 400 in Master.
    /// </summary>
    private const int PointsDiscovery = 10;

    /// <summary>
    /// Catalog key looked up by PlayRewardScent; if the catalog has no asset under it, no reward
    /// scent plays.
    /// </summary>
    private const string RewardScentKey = "Sweet";
    /// <summary>
    /// Must be in Build Settings, or HandleExitPressed logs an error and stays in this scene.
    /// </summary>
    private const string MainMobileSceneName = "MainMobile";
    /// <summary>
    /// Real-time cap on waiting for the screen to become portrait before the main scene loads.
    /// </summary>
    private const float PortraitRestoreTimeoutSeconds = 1.5f;

    // ── Confetti ──
    private static readonly Color[] ConfettiColors = new[]
    {
        new Color(0.61f, 0.49f, 1f),    // purple
        new Color(0.18f, 0.64f, 0.42f), // teal
        new Color(0.83f, 0.63f, 0.09f), // amber
        new Color(0.76f, 0.68f, 1f),    // lavender
        new Color(0.31f, 0.7f, 0.53f),  // sage
        new Color(1f, 0.84f, 0.38f),    // gold
    };
    /// <summary>
    /// Number of pieces SpawnConfetti creates per results view.
    /// </summary>
    private const int ConfettiCount = 40;
    /// <summary>
    /// Seconds AnimateConfetti moves the pieces before it clears them.
    /// </summary>
    private const float ConfettiDuration = 3f;

    // ── Re-smell settings ──
    private const int MaxResmellsPerTurn = 3;
    /// <summary>
    /// Points taken per re-smell; the score never goes below zero.
    /// </summary>
    private const int ResmellPenalty = 5;

    // ── Card ──
    private class Card
    {
        /// <summary>
        /// Name of the scent, shown on the card in Explorer and Discovery modes and used to group
        /// taps in the results stats.
        /// </summary>
        public string odorKey;
        /// <summary>
        /// Hint text, shown only when not empty.
        /// </summary>
        public string smellsLike;
        /// <summary>
        /// Scent sent to the device; when null PlayScent does nothing, so the card is silent.
        /// </summary>
        public SELDEREX.Data.OdorAsset odorAsset;
        /// <summary>
        /// Moves FaceDown to Revealing on flip, to FaceUp once the cooldown ends, then to Matched
        /// or back to FaceDown.
        /// </summary>
        public CardState state;
        public VisualElement element;
        public Label questionLabel;
        public Label nameLabel;
        public Label hintLabel;
        /// <summary>
        /// Index of the scent in the dealt list; the two cards of a pair share it, and
        /// EvaluateMatch compares it instead of the scent key.
        /// </summary>
        public int pairId;
        /// <summary>
        /// Counts flips from face down plus re-smells; BuildResultsStats sums it per scent.
        /// </summary>
        public int clickCount;
    }

    private enum CardState { FaceDown, Revealing, FaceUp, Matched }

    private enum View { Home, Game, Results }

    // ── Game state ──
    private Card firstFlipped;
    /// <summary>
    /// Non-null while a turn's second card is showing, from its flip until EvaluateMatch or
    /// MismatchRoutine clears it; OnCardClicked refuses new flips during that time.
    /// </summary>
    private Card secondFlipped;
    private int pairsMatched;
    /// <summary>
    /// Normally GridPairs, but lowered to the number of scents found when the catalog has too few;
    /// the game ends when pairsMatched reaches it.
    /// </summary>
    private int totalPairs;
    /// <summary>
    /// Counts turns, raised only when a second card is flipped; ShowResults divides pairs by it for
    /// accuracy.
    /// </summary>
    private int moveCount;
    private int score;
    /// <summary>
    /// Set once per game from the mode chosen in StartGame.
    /// </summary>
    private int pointsPerMatch;
    private float elapsedTime;
    /// <summary>
    /// True from each flip until CooldownRoutine finishes or StopGameCoroutines resets it; every
    /// card click is ignored meanwhile.
    /// </summary>
    private bool isCooldown;

    /// <summary>
    /// Update advances the timer only while this is Game, and OnCardClicked ignores clicks in any
    /// other view.
    /// </summary>
    private View currentView;
    /// <summary>
    /// Cards of the current game in grid order, filled by BuildGrid.
    /// </summary>
    private readonly List<Card> cards = new List<Card>();

    // ── Odor Clue Mode ──
    private enum ClueMode { Master, Explorer, Discovery }
    /// <summary>
    /// Mode the current game was started in; it decides what FlipUp reveals and what ShowResults
    /// saves under.
    /// </summary>
    private ClueMode currentClueMode;
    /// <summary>
    /// Mode highlighted on the home screen and passed to StartGame by the play button; it survives
    /// between games.
    /// </summary>
    private ClueMode selectedMode = ClueMode.Discovery;

    // ── Coroutines ──
    private Coroutine mismatchCoroutine;
    private Coroutine cooldownCoroutine;
    private Coroutine confettiCoroutine;
    private Coroutine resultsAnimCoroutine;
    /// <summary>
    /// Set once an exit starts, so repeated exit clicks do nothing until the scene loads or the
    /// load check fails.
    /// </summary>
    private bool isExiting;

    /// <summary>
    /// Reset when a new first card is flipped; OnCardClicked caps it at MaxResmellsPerTurn.
    /// </summary>
    private int resmellsThisTurn;
    /// <summary>
    /// Game-wide re-smell count reported in the accuracy line of the results.
    /// </summary>
    private int totalResmells;

    private ScreenOrientation previousOrientation;
    /// <summary>
    /// Set only when ApplyLandscapeOrientation changed the orientation; RestorePreviousOrientation
    /// acts only while it is true.
    /// </summary>
    private bool hasForcedLandscape;
    private Coroutine returnToMainMobileCoroutine;

    /// <summary>
    /// Starts true, so with no connection manager CooldownRoutine never waits for the device;
    /// OnDeviceReadyChanged keeps it current.
    /// </summary>
    private bool deviceReady = true;

    // ── UI refs: Root ──
    private VisualElement root;
    private VisualElement homeView, gameView, resultsView;
    private VisualElement cardGrid, cooldownFill, confettiContainer;
    private Label timerLabel, movesLabel, scoreLabel;
    private Label cooldownLabel;
    private Label resultsTitle, resultsScore, resultsTime, resultsMoves, resultsAccuracy, resultsBest;
    private VisualElement resultsContent;

    // ── UI refs: Home ──
    private Label highscoreLabel;
    private Label bestMaster, bestExplorer, bestDiscovery;
    private Button playButton;
    private VisualElement cardMaster, cardExplorer, cardDiscovery;
    private VisualElement infoOverlay;

    // ── UI refs: Results ──
    private VisualElement resultsStats;

    /// <summary>
    /// Orientation is forced before any UI is built, and the device-ready listener is added here
    /// and removed in OnDisable so the two stay paired.
    /// </summary>
    private void OnEnable()
    {
        ApplyLandscapeOrientation();

        if (uiDocument == null)
            uiDocument = GetComponent<UIDocument>();
        if (odorCatalog == null)
            odorCatalog = FindObjectOfType<OdorCatalogDatabase>();
        if (SELDEREX.ConnectionManager.instance != null)
        {
            SELDEREX.ConnectionManager.instance.OnDeviceReadyStateChanged.AddListener(OnDeviceReadyChanged);
            // Seeds the flag with the current state, since the listener only reports later
            // changes.
            deviceReady = SELDEREX.ConnectionManager.instance.bIsDeviceReady;
        }

        // UI binding runs as a coroutine so it can wait a frame before querying the document tree.
        StartCoroutine(InitUI());
    }

    /// <summary>
    /// On mobile, remembers the current orientation and locks the screen to landscape; on other
    /// platforms it changes nothing, leaving hasForcedLandscape false.
    /// </summary>
    private void ApplyLandscapeOrientation()
    {
        if (!Application.isMobilePlatform)
        {
            return;
        }

        previousOrientation = Screen.orientation;
        Screen.orientation = ScreenOrientation.LandscapeRight;
        hasForcedLandscape = true;
    }

    /// <summary>
    /// Puts back the orientation saved by ApplyLandscapeOrientation, but skips a saved value of
    /// Unknown; does nothing unless this component forced landscape.
    /// </summary>
    private void RestorePreviousOrientation()
    {
        if (!hasForcedLandscape || !Application.isMobilePlatform)
        {
            return;
        }

        if (previousOrientation != ScreenOrientation.Unknown)
        {
            Screen.orientation = previousOrientation;
        }

        hasForcedLandscape = false;
    }

    // ───────────────────────────────────────────
    //  INIT
    // ───────────────────────────────────────────

    private IEnumerator InitUI()
    {
        // Waits one frame so the queries below run after the OnEnable calls of this frame.
        yield return null;

        // UI Toolkit panels need these two components to receive pointer input through an
        // EventSystem, so they are added when absent.
        var eventSystemHandler = GetComponent<PanelEventHandler>();
        if (eventSystemHandler == null)
            gameObject.AddComponent<PanelEventHandler>();

        var raycaster = GetComponent<PanelRaycaster>();
        if (raycaster == null)
            gameObject.AddComponent<PanelRaycaster>();

        var doc = uiDocument.rootVisualElement;
        doc.style.flexGrow = 1;

        // Uses an element named "root" as the base for all queries, or the document's own root
        // when none exists.
        root = doc.Q("root") ?? doc;

        // Query all views
        homeView = root.Q("home");
        highscoreLabel = root.Q<Label>("highscore");
        bestMaster = root.Q<Label>("best-master");
        bestExplorer = root.Q<Label>("best-explorer");
        bestDiscovery = root.Q<Label>("best-discovery");

        // Each binding uses the null-conditional operator, so a missing button leaves its action
        // unbound without throwing.
        root.Q<Button>("btn-exit")?.RegisterCallback<ClickEvent>(_ => HandleExitPressed());

        // Mode cards
        cardMaster = root.Q("card-master");
        cardExplorer = root.Q("card-explorer");
        cardDiscovery = root.Q("card-discovery");

        cardMaster?.RegisterCallback<ClickEvent>(_ => SelectMode(ClueMode.Master));
        cardExplorer?.RegisterCallback<ClickEvent>(_ => SelectMode(ClueMode.Explorer));
        cardDiscovery?.RegisterCallback<ClickEvent>(_ => SelectMode(ClueMode.Discovery));

        playButton = root.Q<Button>("btn-play");
        playButton?.RegisterCallback<ClickEvent>(_ => StartGame(selectedMode));

        infoOverlay = root.Q("info-overlay");
        root.Q<Button>("btn-info")?.RegisterCallback<ClickEvent>(_ => SetVisible(infoOverlay, true));
        root.Q<Button>("btn-info-close")?.RegisterCallback<ClickEvent>(_ => SetVisible(infoOverlay, false));

        // Marks Discovery as the starting mode on the home screen.
        SelectMode(ClueMode.Discovery);

        // Game HUD
        gameView = root.Q("game");
        timerLabel = root.Q<Label>("timer");
        movesLabel = root.Q<Label>("moves");
        scoreLabel = root.Q<Label>("score");
        cardGrid = root.Q("card-grid");

        cooldownFill = root.Q("cooldown-fill");
        cooldownLabel = root.Q<Label>("cooldown-label");

        // Quitting mid-game goes home, where ShowView stops the coroutines and the scent; no score
        // is saved.
        root.Q<Button>("btn-quit")?.RegisterCallback<ClickEvent>(_ => ShowView(View.Home));

        // Results
        resultsView = root.Q("results");
        resultsContent = root.Q("results-content");
        confettiContainer = root.Q("confetti-container");
        resultsTitle = root.Q<Label>("results-title");
        resultsScore = root.Q<Label>("results-score");
        resultsTime = root.Q<Label>("results-time");
        resultsMoves = root.Q<Label>("results-moves");
        resultsAccuracy = root.Q<Label>("results-accuracy");
        resultsBest = root.Q<Label>("results-best");
        resultsStats = root.Q("results-stats");

        root.Q<Button>("btn-again")?.RegisterCallback<ClickEvent>(_ => ShowView(View.Home));

        // Home is shown before any game is dealt, so the game and results views start hidden.
        ShowView(View.Home);
    }

    private void HandleExitPressed()
    {
        // Guards against a second exit while a first is still waiting on orientation or the scene
        // load.
        if (isExiting)
        {
            return;
        }

        isExiting = true;
        // Coroutines and the scent are stopped before subscribers are told, so nothing keeps
        // running into the scene change.
        StopAllAnimations();
        StopScent();

        OnExitRequested?.Invoke();

        // On failure the flag is cleared so the player can try again; no orientation change has
        // happened yet at this point.
        if (!Application.CanStreamedLevelBeLoaded(MainMobileSceneName))
        {
            Debug.LogError($"[{nameof(ScentMatchApp)}] Scene '{MainMobileSceneName}' is not available in Build Settings.");
            isExiting = false;
            return;
        }

        returnToMainMobileCoroutine = StartCoroutine(ReturnToMainMobileAfterPortraitRestore());
    }

    /// <summary>
    /// On mobile, asks for portrait, waits at least one frame, then waits until the screen is no
    /// longer wider than tall or 1.5 seconds of real time have passed, and only then loads the main
    /// scene.
    /// </summary>
    private IEnumerator ReturnToMainMobileAfterPortraitRestore()
    {
        if (Application.isMobilePlatform)
        {
            Screen.orientation = ScreenOrientation.Portrait;
            // Cleared so that OnDisable, which runs when the scene unloads, does not switch back
            // to the orientation saved on enable.
            hasForcedLandscape = false;

            // Real time is used so the timeout holds even if the time scale is zero.
            var deadline = Time.realtimeSinceStartup + PortraitRestoreTimeoutSeconds;

            yield return null;

            while (Screen.width > Screen.height && Time.realtimeSinceStartup < deadline)
            {
                yield return null;
            }
        }

        // Cleared before the load, since loading the scene disables this component and OnDisable
        // would otherwise stop a finished coroutine.
        returnToMainMobileCoroutine = null;
        SceneManager.LoadScene(MainMobileSceneName);
    }

    // ───────────────────────────────────────────
    //  VIEW SWITCHING
    // ───────────────────────────────────────────

    private void ShowView(View view)
    {
        // Exactly one of the three views is shown, and the info overlay is closed on every switch.
        currentView = view;
        SetVisible(homeView, view == View.Home);
        SetVisible(gameView, view == View.Game);
        SetVisible(resultsView, view == View.Results);
        SetVisible(infoOverlay, false);

        // Going home also ends any running game: coroutines stop, the scent is cleared, best
        // scores and mode highlight are refreshed and leftover confetti is removed.
        if (view == View.Home)
        {
            StopAllAnimations();
            StopScent();
            UpdateBestScores();
            UpdateModeSelection();
            ClearConfetti();
        }
    }

    private static void SetVisible(VisualElement el, bool show)
    {
        // Every UI reference may be null if the document lacks the element, so callers can pass
        // them unchecked.
        if (el == null) return;
        el.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
    }

    private bool IsConnected()
    {
        // True only when a connection manager exists and reports a connection; PlayScent and the
        // cooldown's device wait both depend on it.
        return SELDEREX.ConnectionManager.instance != null && SELDEREX.ConnectionManager.instance.isConnected;
    }

    // ───────────────────────────────────────────
    //  MODE SELECTION
    // ───────────────────────────────────────────

    private void SelectMode(ClueMode mode)
    {
        // Only stores the choice and updates highlighting; the game starts from the play button.
        selectedMode = mode;
        UpdateModeSelection();
    }

    private void UpdateModeSelection()
    {
        SetModeSelected(cardMaster, selectedMode == ClueMode.Master);
        SetModeSelected(cardExplorer, selectedMode == ClueMode.Explorer);
        SetModeSelected(cardDiscovery, selectedMode == ClueMode.Discovery);
    }

    private static void SetModeSelected(VisualElement card, bool selected)
    {
        // A selected card carries the "mode-card--selected" class and all others lose it.
        if (card == null) return;
        if (selected)
            card.AddToClassList("mode-card--selected");
        else
            card.RemoveFromClassList("mode-card--selected");
    }

    // ───────────────────────────────────────────
    //  HIGH SCORE
    // ───────────────────────────────────────────

    private const string PrefKeyBest = "ScentMatch_Best_";

    /// <summary>
    /// Builds one PlayerPrefs key per mode from the enum name, for example
    /// "ScentMatch_Best_Master".
    /// </summary>
    private static string PrefKey(ClueMode mode) => PrefKeyBest + mode.ToString();

    private static int GetBestScore(ClueMode mode)
    {
        // A mode with no saved score reads as 0.
        return PlayerPrefs.GetInt(PrefKey(mode), 0);
    }

    private static bool SaveIfBest(ClueMode mode, int newScore)
    {
        int current = GetBestScore(mode);
        // Only a strictly higher score is saved, so tying the best is not a new best and a score
        // of 0 is never written.
        if (newScore > current)
        {
            PlayerPrefs.SetInt(PrefKey(mode), newScore);
            PlayerPrefs.Save();
            return true;
        }
        return false;
    }

    private void UpdateBestScores()
    {
        SetBestLabel(bestMaster, ClueMode.Master);
        SetBestLabel(bestExplorer, ClueMode.Explorer);
        SetBestLabel(bestDiscovery, ClueMode.Discovery);

        // Show overall best on home screen
        int overall = Mathf.Max(GetBestScore(ClueMode.Master),
                       Mathf.Max(GetBestScore(ClueMode.Explorer),
                                 GetBestScore(ClueMode.Discovery)));
        // The home label shows the highest of the three mode bests, or nothing while all three are
        // 0.
        if (highscoreLabel != null)
            highscoreLabel.text = overall > 0 ? $"High Score: {overall} pts" : "";
    }

    private static void SetBestLabel(Label label, ClueMode mode)
    {
        if (label == null) return;
        int best = GetBestScore(mode);
        // Empty text hides a mode's best until it has a positive score.
        label.text = best > 0 ? $"Best: {best} pts" : "";
    }

    // ───────────────────────────────────────────
    //  GAME START
    // ───────────────────────────────────────────

    private void StartGame(ClueMode mode)
    {
        currentClueMode = mode;

        // The deal always aims for GridPairs pairs; GetGameScents may supply fewer.
        int pairCount = GridPairs;

        // Any mode other than Master or Explorer falls to Discovery's points.
        pointsPerMatch = mode switch
        {
            ClueMode.Master => PointsMaster,
            ClueMode.Explorer => PointsExplorer,
            _ => PointsDiscovery
        };

        // All per-game state is reset before dealing, so a replay starts clean even if the last
        // game was quit midway.
        StopAllAnimations();
        cards.Clear();
        firstFlipped = null;
        secondFlipped = null;
        pairsMatched = 0;
        totalPairs = pairCount;
        moveCount = 0;
        score = 0;
        elapsedTime = 0f;
        isCooldown = false;
        resmellsThisTurn = 0;
        totalResmells = 0;

        var gameScents = GetGameScents(pairCount);
        // With too few scents the game shrinks to what was found, for example 6 scents give 6
        // pairs and 12 cards; with none the grid is empty.
        if (gameScents.Count < pairCount)
            totalPairs = gameScents.Count;

        var cardList = new List<Card>();
        // Each scent gets two cards sharing pairId i, so pair ids run 0 to totalPairs - 1.
        for (int i = 0; i < totalPairs; i++)
        {
            var scent = gameScents[i];
            for (int j = 0; j < 2; j++)
            {
                cardList.Add(new Card
                {
                    odorKey = scent.OdorKey,
                    smellsLike = scent.SmellsLike,
                    odorAsset = scent.OdorAsset,
                    state = CardState.FaceDown,
                    pairId = i
                });
            }
        }

        // Fisher–Yates shuffle; Random.Range with int bounds excludes the upper bound, so i + 1
        // lets a card stay in place.
        for (int i = cardList.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (cardList[i], cardList[j]) = (cardList[j], cardList[i]);
        }

        // The grid is built before the view is shown, and the cooldown bar is emptied in case a
        // prior game left it part full.
        BuildGrid(cardList);
        UpdateHUD();
        SetCooldown(0f, "");
        ShowView(View.Game);
    }

    /// <summary>
    /// Returns up to count catalog entries in random order, preferring entries flagged for games
    /// and falling back to all entries with a scent asset.
    /// </summary>
    private List<OdorCatalogDatabase.OdorCatalogEntry> GetGameScents(int count)
    {
        var result = new List<OdorCatalogDatabase.OdorCatalogEntry>();
        if (odorCatalog == null || odorCatalog.Entries == null)
            return result;

        var candidates = new List<OdorCatalogDatabase.OdorCatalogEntry>();
        foreach (var entry in odorCatalog.Entries)
        {
            // Entries without a key are skipped in both passes because the key is the card's label
            // and stats grouping key.
            if (entry == null || string.IsNullOrWhiteSpace(entry.OdorKey))
                continue;
            // Any non-blank UseInGames value counts as flagged; this first pass does not require a
            // scent asset.
            if (string.IsNullOrWhiteSpace(entry.UseInGames))
                continue;

            candidates.Add(entry);
        }

        // If fewer entries are flagged than needed, for example 5 flagged for 8 pairs, the flagged
        // list is dropped and every keyed entry with an asset is used instead.
        if (candidates.Count < count)
        {
            candidates.Clear();
            foreach (var entry in odorCatalog.Entries)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.OdorKey))
                    continue;
                if (entry.OdorAsset == null)
                    continue;

                candidates.Add(entry);
            }
        }

        // Shuffled before taking the first count entries, so each game draws a random subset.
        for (int i = candidates.Count - 1; i > 0; i--)
        {
            int j = UnityEngine.Random.Range(0, i + 1);
            (candidates[i], candidates[j]) = (candidates[j], candidates[i]);
        }

        // Takes min(count, candidates), so the result may be shorter than asked.
        for (int i = 0; i < Mathf.Min(count, candidates.Count); i++)
            result.Add(candidates[i]);

        return result;
    }

    private void BuildGrid(List<Card> cardList)
    {
        // Without a grid element nothing is dealt, leaving cards empty.
        if (cardGrid == null) return;
        cardGrid.Clear();
        cards.Clear();

        // Rows are rounded up, so 16 cards in 4 columns give 4 rows and 10 cards give 3.
        int rows = Mathf.CeilToInt(cardList.Count / (float)GridColumns);
        // Each card takes its column share minus a gap, 100 / 4 - 1.5 = 23.5 percent wide.
        float cardWidthPct = (100f / GridColumns) - 1.5f;
        // Height follows the row count: 4 rows give 100 / 4 - 2 = 23 percent, 3 rows give about
        // 31.3 percent.
        float cardHeightPct = (100f / rows) - 2f;

        for (int i = 0; i < cardList.Count; i++)
        {
            var card = cardList[i];

            var el = new VisualElement();
            el.AddToClassList("card");
            el.AddToClassList("card--down");
            el.style.width = Length.Percent(cardWidthPct);
            el.style.height = Length.Percent(cardHeightPct);

            var questionLabel = new Label("?");
            questionLabel.AddToClassList("card__q");
            el.Add(questionLabel);
            card.questionLabel = questionLabel;

            var nameLabel = new Label(card.odorKey);
            nameLabel.AddToClassList("card__name");
            // Name and hint start hidden; FlipUp and MarkMatched reveal them according to the
            // mode.
            nameLabel.style.display = DisplayStyle.None;
            el.Add(nameLabel);
            card.nameLabel = nameLabel;

            // A null hint becomes empty text, and FlipUp then keeps the hint hidden.
            var hintLabel = new Label(card.smellsLike ?? "");
            hintLabel.AddToClassList("card__hint");
            hintLabel.style.display = DisplayStyle.None;
            el.Add(hintLabel);
            card.hintLabel = hintLabel;

            card.element = el;

            // Each click handler captures its own card through a per-iteration local.
            var cc = card;
            el.RegisterCallback<ClickEvent>(_ => OnCardClicked(cc));
            cardGrid.Add(el);
            cards.Add(card);
        }
    }

    // ───────────────────────────────────────────
    //  CARD INTERACTION
    // ───────────────────────────────────────────

    private void OnCardClicked(Card card)
    {
        // All clicks are dropped outside the game view and during any cooldown.
        if (currentView != View.Game || isCooldown)
            return;

        // Tapping the lone face-up first card again is a re-smell: it replays the scent and costs
        // points instead of flipping anything.
        if (card == firstFlipped && card.state == CardState.FaceUp && secondFlipped == null)
        {
            // Once the turn's limit of 3 is used, further taps on the card do nothing.
            if (resmellsThisTurn >= MaxResmellsPerTurn)
                return;

            resmellsThisTurn++;
            totalResmells++;
            card.clickCount++;
            // The card loses its re-smellable look as soon as the last allowed re-smell is taken.
            if (resmellsThisTurn >= MaxResmellsPerTurn)
                card.element.RemoveFromClassList("card--resmellable");

            // Penalty is floored at zero, for example a score of 3 drops to 0 and not to -2.
            score = Mathf.Max(0, score - ResmellPenalty);
            UpdateHUD();

            PlayScent(card);
            // A re-smell runs the full cooldown but does not evaluate, since no second card is up.
            StartCooldownCoroutine(false);
            return;
        }

        // Only face-down cards can be flipped, and none while a second card is still showing.
        if (card.state != CardState.FaceDown || secondFlipped != null)
            return;

        card.clickCount++;

        if (firstFlipped == null)
        {
            firstFlipped = card;
            // A new first card opens a fresh turn, so the re-smell allowance resets to 3.
            resmellsThisTurn = 0;
            FlipUp(card);
            PlayScent(card);
            StartCooldownCoroutine(false);
        }
        else if (card != firstFlipped)
        {
            // The second flip counts as a move and its cooldown ends by evaluating the pair.
            secondFlipped = card;
            moveCount++;
            FlipUp(card);
            PlayScent(card);
            StartCooldownCoroutine(true);
        }
    }

    /// <summary>
    /// Marks the card as revealing and shows what the mode allows; the card stays Revealing until
    /// CooldownRoutine calls TransitionToUp.
    /// </summary>
    private void FlipUp(Card card)
    {
        card.state = CardState.Revealing;
        card.element.RemoveFromClassList("card--down");
        card.element.AddToClassList("card--reveal");

        switch (currentClueMode)
        {
            case ClueMode.Explorer:
                card.questionLabel.style.display = DisplayStyle.None;
                card.nameLabel.style.display = DisplayStyle.Flex;
                break;

            // Discovery shows the name and, when present, the hint.
            case ClueMode.Discovery:
                card.questionLabel.style.display = DisplayStyle.None;
                card.nameLabel.style.display = DisplayStyle.Flex;
                if (!string.IsNullOrEmpty(card.smellsLike))
                    card.hintLabel.style.display = DisplayStyle.Flex;
                break;

            // Master reveals no text, so pairs must be matched by scent alone.
            case ClueMode.Master:
                break;
        }
    }

    private void FlipDown(Card card)
    {
        card.state = CardState.FaceDown;
        card.element.RemoveFromClassList("card--reveal");
        card.element.RemoveFromClassList("card--up");
        card.element.RemoveFromClassList("card--matched");
        card.element.RemoveFromClassList("card--resmellable");
        card.element.AddToClassList("card--down");

        // Restores the face-down look, hiding name and hint whatever the mode showed.
        card.questionLabel.text = "?";
        card.questionLabel.style.display = DisplayStyle.Flex;
        card.nameLabel.style.display = DisplayStyle.None;
        card.hintLabel.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Matched cards show name and any hint in every mode, including Master, and stay out of play
    /// because clicks only accept face-down cards.
    /// </summary>
    private void MarkMatched(Card card)
    {
        card.state = CardState.Matched;
        card.element.RemoveFromClassList("card--reveal");
        card.element.RemoveFromClassList("card--up");
        card.element.RemoveFromClassList("card--resmellable");
        card.element.AddToClassList("card--matched");

        card.questionLabel.style.display = DisplayStyle.None;
        card.nameLabel.style.display = DisplayStyle.Flex;
        if (!string.IsNullOrEmpty(card.smellsLike))
            card.hintLabel.style.display = DisplayStyle.Flex;
    }

    private void PlayScent(Card card)
    {
        // A card without an asset returns before logging, so it plays nothing even in the debug
        // overlay.
        if (card.odorAsset == null)
            return;

        // The debug overlay logs the play even when no device is connected.
        if (ScentDebugOverlay.instance != null)
            ScentDebugOverlay.instance.LogPlayOdor(card.odorKey, ScentIntensity);

        if (IsConnected())
            SELDEREX.ConnectionManager.instance.PlayOdor(card.odorAsset, ScentIntensity);
    }

    /// <summary>
    /// Looks up the reward scent by key each time; a missing catalog or key means no scent and no
    /// log.
    /// </summary>
    private void PlayRewardScent()
    {
        if (odorCatalog == null)
            return;

        if (!odorCatalog.TryGetOdorAsset(RewardScentKey, out var asset))
            return;

        if (ScentDebugOverlay.instance != null)
            ScentDebugOverlay.instance.LogPlayOdor(RewardScentKey, RewardScentIntensity);

        if (IsConnected())
            SELDEREX.ConnectionManager.instance.PlayOdor(asset, RewardScentIntensity);
    }

    /// <summary>
    /// Called at the end of each cooldown and on every exit from play, so each scent lasts only
    /// through its sniff window.
    /// </summary>
    private void StopScent()
    {
        if (ScentDebugOverlay.instance != null)
            ScentDebugOverlay.instance.LogStopScent();

        if (SELDEREX.API.OdorantManager.instance != null)
            SELDEREX.API.OdorantManager.instance.ClearCommands();
    }

    private void StartCooldownCoroutine(bool evaluate)
    {
        // The flag is set before the coroutine starts, so clicks stop at once.
        isCooldown = true;

        // Only face-down cards get the disabled look; cards already up or matched keep theirs.
        foreach (var c in cards)
            if (c.state == CardState.FaceDown)
                c.element.AddToClassList("card--disabled");

        // A running cooldown is replaced, never stacked, so only one routine decides when input
        // returns.
        if (cooldownCoroutine != null)
            StopCoroutine(cooldownCoroutine);
        cooldownCoroutine = StartCoroutine(CooldownRoutine(evaluate));
    }

    /// <summary>
    /// Fills the bar over MinSniffTime, optionally waits for the device, then stops the scent,
    /// unlocks input, turns revealing cards face up and, for a second flip, evaluates the pair.
    /// </summary>
    private IEnumerator CooldownRoutine(bool evaluate)
    {
        string msg = CooldownMessages[UnityEngine.Random.Range(0, CooldownMessages.Length)];

        float elapsed = 0f;
        // The fill value is elapsed / 2, so at 1 second the bar shows 50 percent.
        while (elapsed < MinSniffTime)
        {
            elapsed += Time.deltaTime;
            SetCooldown(elapsed / MinSniffTime, msg);
            yield return null;
        }

        // The device wait applies only when connected and not ready, and lasts at most 8 seconds
        // before play continues anyway.
        if (IsConnected() && !deviceReady)
        {
            float waited = 0f;
            float safetyRemaining = MaxCooldownTime - MinSniffTime;
            while (!deviceReady && waited < safetyRemaining)
            {
                waited += Time.deltaTime;
                SetCooldown(1f, "Waiting for device...");
                yield return null;
            }
        }

        // The scent is stopped before input returns, so the next flip starts from no scent.
        StopScent();

        SetCooldown(0f, "");
        isCooldown = false;

        foreach (var c in cards)
            c.element.RemoveFromClassList("card--disabled");

        // Both slots are passed; TransitionToUp ignores null cards and cards not in Revealing,
        // such as a first card being re-smelled.
        TransitionToUp(firstFlipped);
        TransitionToUp(secondFlipped);

        // Evaluation waits until the second card's cooldown ends, so both scents are smelled
        // before the outcome shows.
        if (evaluate)
            EvaluateMatch();

        cooldownCoroutine = null;
    }

    /// <summary>
    /// Finishes a flip by turning a Revealing card into FaceUp; a lone first card with re-smells
    /// left also gets the re-smellable look.
    /// </summary>
    private void TransitionToUp(Card card)
    {
        if (card != null && card.state == CardState.Revealing)
        {
            card.element.RemoveFromClassList("card--reveal");
            card.element.AddToClassList("card--up");
            card.state = CardState.FaceUp;

            // The check uses secondFlipped, which is already set when the second card turns up, so
            // only a lone first card is marked.
            if (card == firstFlipped && secondFlipped == null
                && resmellsThisTurn < MaxResmellsPerTurn)
            {
                card.element.AddToClassList("card--resmellable");
            }
        }
    }

    private void SetCooldown(float pct, string text)
    {
        // pct is a 0 to 1 fraction turned into a percent width, for example 0.25 gives 25 percent.
        if (cooldownFill != null)
            cooldownFill.style.width = Length.Percent(pct * 100f);

        if (cooldownLabel != null)
            cooldownLabel.text = text;
    }

    // ───────────────────────────────────────────
    //  MATCH EVALUATION
    // ───────────────────────────────────────────

    private void EvaluateMatch()
    {
        // Both cards must be up; a call without a second card does nothing.
        if (firstFlipped == null || secondFlipped == null)
            return;

        // Pairs are matched by shared pairId, so two cards dealt from the same scent always match.
        if (firstFlipped.pairId == secondFlipped.pairId)
        {
            MarkMatched(firstFlipped);
            MarkMatched(secondFlipped);

            pairsMatched++;
            // Each match adds the mode's points; re-smell penalties taken earlier are not
            // refunded.
            score += pointsPerMatch;

            firstFlipped = null;
            secondFlipped = null;

            UpdateHUD();

            // The last pair goes straight to the results, with no extra cooldown.
            if (pairsMatched >= totalPairs)
                ShowResults();
        }
        else
        {
            // On mismatch both slots stay filled during the delay, which keeps OnCardClicked from
            // accepting a new flip until MismatchRoutine clears them.
            if (mismatchCoroutine != null)
                StopCoroutine(mismatchCoroutine);
            mismatchCoroutine = StartCoroutine(MismatchRoutine());
        }
    }

    /// <summary>
    /// After MismatchDisplayTime seconds, turns both cards back face down and empties both slots to
    /// start the next turn.
    /// </summary>
    private IEnumerator MismatchRoutine()
    {
        yield return new WaitForSeconds(MismatchDisplayTime);

        if (firstFlipped != null) FlipDown(firstFlipped);
        if (secondFlipped != null) FlipDown(secondFlipped);

        firstFlipped = null;
        secondFlipped = null;

        mismatchCoroutine = null;
    }

    // ───────────────────────────────────────────
    //  HUD UPDATE
    // ───────────────────────────────────────────

    private void Update()
    {
        if (currentView == View.Game)
        {
            // Time counts only in the game view, including cooldowns and mismatch delays, and the
            // HUD is redrawn each frame.
            elapsedTime += Time.deltaTime;
            UpdateHUD();
        }
    }

    private void UpdateHUD()
    {
        // Seconds are floored, so 12.9 seconds shows as 12s.
        if (timerLabel != null) timerLabel.text = $"Time: {Mathf.FloorToInt(elapsedTime)}s";
        if (movesLabel != null) movesLabel.text = $"Moves: {moveCount}";
        if (scoreLabel != null) scoreLabel.text = $"Score: {score}";
    }

    // ───────────────────────────────────────────
    //  RESULTS + CONFETTI
    // ───────────────────────────────────────────

    private void ShowResults()
    {
        // Game coroutines and the scent are stopped before the results so no cooldown or mismatch
        // routine changes cards afterwards.
        StopGameCoroutines();
        StopScent();

        int seconds = Mathf.FloorToInt(elapsedTime);
        // Accuracy is pairs divided by turns, for example 8 pairs in 12 moves gives 66.7, shown as
        // 67%; a perfect game of 8 moves shows 100%.
        float accuracy = totalPairs > 0 && moveCount > 0
            ? ((float)totalPairs / moveCount) * 100f : 0f;

        string modeName = currentClueMode switch
        {
            ClueMode.Master => "Master",
            ClueMode.Explorer => "Explorer",
            _ => "Discovery"
        };

        // Save high score
        bool isNewBest = SaveIfBest(currentClueMode, score);
        // Read after saving, so it already holds the new score when this game set a record.
        int best = GetBestScore(currentClueMode);

        // The title tells a new record apart from an ordinary finish.
        if (resultsTitle != null) resultsTitle.text = isNewBest ? "New Best!" : "Well Done!";
        if (resultsScore != null) resultsScore.text = $"{score} pts";
        if (resultsTime != null) resultsTime.text = $"Time: {seconds}s";
        if (resultsMoves != null) resultsMoves.text = $"Moves: {moveCount}";
        if (resultsAccuracy != null)
        {
            // The re-smell note is left out when there were none and takes a plural "s" above one.
            string resmellInfo = totalResmells > 0
                ? $"  •  {totalResmells} re-smell{(totalResmells > 1 ? "s" : "")}"
                : "";
            resultsAccuracy.text = $"Accuracy: {accuracy:F0}%  •  {modeName} mode{resmellInfo}";
        }
        if (resultsBest != null)
        {
            // The best line is blank for a new record, since the score above already is the best.
            resultsBest.text = isNewBest ? "" : $"Best: {best} pts";
        }

        // Stats are built while the game's cards are still in the list, before anything resets
        // them.
        BuildResultsStats();
        ShowView(View.Results);
        // The reward scent plays after the view switch and is not stopped by the end of the
        // results animation.
        PlayRewardScent();

        // Start celebration animations
        if (resultsAnimCoroutine != null)
            StopCoroutine(resultsAnimCoroutine);
        // A previous results animation is stopped first so two cannot run on the same elements.
        resultsAnimCoroutine = StartCoroutine(ResultsAnimationRoutine(isNewBest));
    }

    /// <summary>
    /// Hides the results content, spawns confetti, shows the content after 0.1 seconds and, for a
    /// new best, pulses the score for 0.6 seconds after a further 0.4.
    /// </summary>
    private IEnumerator ResultsAnimationRoutine(bool isNewBest)
    {
        // Start content hidden and slightly scaled down
        if (resultsContent != null)
        {
            // Opacity and scale are set directly; any gradual change depends on transitions in the
            // style sheet.
            resultsContent.style.opacity = 0f;
            resultsContent.style.scale = new Scale(new Vector3(0.8f, 0.8f, 1f));
        }

        // Spawn confetti
        SpawnConfetti();

        // Small delay then show content
        yield return new WaitForSeconds(0.1f);
        if (resultsContent != null)
        {
            resultsContent.style.opacity = 1f;
            resultsContent.style.scale = new Scale(Vector3.one);
        }

        // If new best, pulse the score
        if (isNewBest && resultsScore != null)
        {
            yield return new WaitForSeconds(0.4f);
            resultsScore.AddToClassList("results-score--pulse");
            yield return new WaitForSeconds(0.6f);
            resultsScore.RemoveFromClassList("results-score--pulse");
        }

        resultsAnimCoroutine = null;
    }

    private void BuildResultsStats()
    {
        if (resultsStats == null) return;
        // Old chips are removed so each results view lists only this game's stats.
        resultsStats.Clear();

        // Both cards of a pair share a key, so their taps are summed: a first card flipped once
        // and re-smelled twice plus its partner flipped once gives 4.
        var counts = new Dictionary<string, int>();
        foreach (var card in cards)
        {
            if (!counts.ContainsKey(card.odorKey))
                counts[card.odorKey] = 0;
            counts[card.odorKey] += card.clickCount;
        }

        var sorted = new List<KeyValuePair<string, int>>(counts);
        // Sorted by descending tap count; List.Sort is not stable, so ties may come out in any
        // order.
        sorted.Sort((a, b) => b.Value.CompareTo(a.Value));

        foreach (var kv in sorted)
        {
            // Scents with no taps get no chip, though every dealt card is flipped at least once in
            // a finished game.
            if (kv.Value <= 0) continue;

            var chip = new VisualElement();
            chip.AddToClassList("stat-chip");

            var nameLabel = new Label(kv.Key);
            nameLabel.AddToClassList("stat-chip-name");
            chip.Add(nameLabel);

            // Tap text is singular for exactly one tap.
            var countLabel = new Label($"{kv.Value} tap{(kv.Value > 1 ? "s" : "")}");
            countLabel.AddToClassList("stat-chip-count");
            chip.Add(countLabel);

            resultsStats.Add(chip);
        }
    }

    // ── Confetti ──

    private void SpawnConfetti()
    {
        // Without a container no pieces are made and the animation is not started.
        if (confettiContainer == null) return;
        ClearConfetti();

        // Each piece gets a random color, shape, position, rotation and opacity; AnimateConfetti
        // later gives it a speed, drift and spin.
        for (int i = 0; i < ConfettiCount; i++)
        {
            var piece = new VisualElement();
            piece.AddToClassList("confetti");

            // Int Random.Range excludes its upper bound, so every index of the color table can be
            // picked.
            var color = ConfettiColors[UnityEngine.Random.Range(0, ConfettiColors.Length)];
            piece.style.backgroundColor = color;

            // Vary shape: some squares, some rectangles, some sparkles
            int shape = UnityEngine.Random.Range(0, 3);
            // Sizes are in pixels; a square is 3 to 6 wide, a tall piece 2 to 4 by 6 to 12, and a
            // sparkle 4 to 7 across.
            float w, h;
            switch (shape)
            {
                case 0: // square
                    w = UnityEngine.Random.Range(3f, 6f);
                    h = w;
                    break;
                case 1: // tall rect
                    w = UnityEngine.Random.Range(2f, 4f);
                    h = UnityEngine.Random.Range(6f, 12f);
                    break;
                default: // small sparkle
                    w = UnityEngine.Random.Range(4f, 7f);
                    h = w;
                    // A corner radius equal to the width rounds the square sparkle into a circle.
                    piece.style.borderTopLeftRadius = w;
                    piece.style.borderTopRightRadius = w;
                    piece.style.borderBottomLeftRadius = w;
                    piece.style.borderBottomRightRadius = w;
                    break;
            }
            piece.style.width = w;
            piece.style.height = h;

            // Horizontal start is a percent of the container, kept between 2 and 98 so pieces
            // start inside it.
            piece.style.left = Length.Percent(UnityEngine.Random.Range(2f, 98f));
            // Pieces start above the top edge, from 30 to 5 pixels up.
            piece.style.top = UnityEngine.Random.Range(-30f, -5f);
            piece.style.rotate = new Rotate(UnityEngine.Random.Range(0f, 360f));
            piece.style.opacity = UnityEngine.Random.Range(0.7f, 1f);

            confettiContainer.Add(piece);
        }

        // Restarting the animation here makes it read the freshly spawned children.
        if (confettiCoroutine != null)
            StopCoroutine(confettiCoroutine);
        confettiCoroutine = StartCoroutine(AnimateConfetti());
    }

    private IEnumerator AnimateConfetti()
    {
        // Ends at once with no container, leaving confetti unset to stop.
        if (confettiContainer == null) yield break;

        var pieces = new List<VisualElement>();
        var speeds = new List<float>();
        var drifts = new List<float>();
        var rotSpeeds = new List<float>();
        var startX = new List<float>();

        // Per-piece values are stored in parallel lists indexed like pieces, so index i always
        // refers to the same piece.
        foreach (var child in confettiContainer.Children())
        {
            pieces.Add(child);
            speeds.Add(UnityEngine.Random.Range(80f, 200f));
            drifts.Add(UnityEngine.Random.Range(-30f, 30f));
            rotSpeeds.Add(UnityEngine.Random.Range(-180f, 180f));

            // Reads back the percent number set by SpawnConfetti, so the sideways sway centers on
            // each piece's start.
            startX.Add(child.style.left.value.value);
        }

        float elapsed = 0f;
        while (elapsed < ConfettiDuration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / ConfettiDuration;

            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];

                // Fall begins at -30 pixels for every piece, and at 80 to 200 pixels per second it
                // has fallen 240 to 600 pixels after 3 seconds.
                float y = -30f + (speeds[i] * elapsed);
                // Sideways sway is sin times drift times 0.02, at most 30 * 0.02 = 0.6 percent
                // each way, with i offsetting the phase so pieces move out of step.
                float x = startX[i] + (Mathf.Sin(elapsed * 2f + i) * drifts[i] * 0.02f);
                float rot = rotSpeeds[i] * elapsed;

                piece.style.top = y;
                // Left is reset as a percent each frame so the sway stays relative to the
                // container width.
                piece.style.left = Length.Percent(x);
                piece.style.rotate = new Rotate(rot);

                // Fade out in last 30%
                if (progress > 0.7f)
                    piece.style.opacity = Mathf.Lerp(1f, 0f, (progress - 0.7f) / 0.3f);
            }

            yield return null;
        }

        // Pieces are removed when the animation ends.
        ClearConfetti();
        confettiCoroutine = null;
    }

    private void ClearConfetti()
    {
        if (confettiContainer != null)
            confettiContainer.Clear();
    }

    // ───────────────────────────────────────────
    //  CLEANUP
    // ───────────────────────────────────────────

    private void StopGameCoroutines()
    {
        // Stops only the routines that change cards, and resets the cooldown flag so input is not
        // left locked.
        if (mismatchCoroutine != null)
        {
            StopCoroutine(mismatchCoroutine);
            mismatchCoroutine = null;
        }
        if (cooldownCoroutine != null)
        {
            StopCoroutine(cooldownCoroutine);
            cooldownCoroutine = null;
        }
        // Reset even when no cooldown routine was running, since a stopped routine never reaches
        // its own reset.
        isCooldown = false;
    }

    private void StopAllAnimations()
    {
        // Confetti and results animation are stopped as well, for leaving the results or starting
        // a new game.
        StopGameCoroutines();

        if (confettiCoroutine != null)
        {
            StopCoroutine(confettiCoroutine);
            confettiCoroutine = null;
        }
        if (resultsAnimCoroutine != null)
        {
            StopCoroutine(resultsAnimCoroutine);
            resultsAnimCoroutine = null;
        }
    }

    /// <summary>
    /// Stops a pending return-to-main load, all animations and the scent, removes the device
    /// listener added in OnEnable and puts back the orientation saved on enable.
    /// </summary>
    private void OnDisable()
    {
        if (returnToMainMobileCoroutine != null)
        {
            StopCoroutine(returnToMainMobileCoroutine);
            returnToMainMobileCoroutine = null;
        }

        StopAllAnimations();
        StopScent();
        // Removes the same listener added in OnEnable so a disabled component stops tracking
        // readiness.
        if (SELDEREX.ConnectionManager.instance != null)
            SELDEREX.ConnectionManager.instance.OnDeviceReadyStateChanged.RemoveListener(OnDeviceReadyChanged);

        // Does nothing when ReturnToMainMobileAfterPortraitRestore already switched to portrait,
        // since it cleared hasForcedLandscape.
        RestorePreviousOrientation();
    }

    private void OnDeviceReadyChanged(bool isReady)
    {
        // CooldownRoutine polls this flag each frame while it waits for the device.
        deviceReady = isReady;
    }
}
