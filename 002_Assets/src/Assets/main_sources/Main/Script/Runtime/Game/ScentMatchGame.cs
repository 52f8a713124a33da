/*
 * Runs a full-screen memory-matching minigame in which each card carries a scent from an odor
 * catalog. The screen moves through three phases: menu, playing and results. A click, from a UI
 * Toolkit click callback or from the mouse poll in Update, goes to OnCardClicked. OnCardClicked
 * flips the card, plays its odor and starts a cooldown coroutine, which on the second card hands
 * off to EvaluateMatch. On a mismatch a delayed coroutine turns both cards back down. The shared
 * fields firstFlipped, secondFlipped and isCooldown gate every click, and StopAllGameCoroutines
 * plus StopScent are called on every exit path so no coroutine or odor command outlives the game.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;

/// <summary>
/// Scent Memory Match — full-screen scent activity.
///
/// When a card is clicked:
///   1. The card flips face-up and its odor plays.
///   2. A sniff cooldown bar runs; cards cannot be picked meanwhile.
///   3. After the cooldown the scent stops; on the second card the pair is evaluated.
///
/// Clue modes decide which text hints show on a revealed card:
///   Master:    no hints.
///   Explorer:  the scent name.
///   Discovery: the scent name and what it smells like.
/// </summary>
public class ScentMatchGame : MyScreen
{
    [SerializeField] private UIDocument uiDocument;
    [SerializeField] private VisualTreeAsset uxml;
    [SerializeField] private StyleSheet uss;
    /// <summary>
    /// Can be left unassigned in the inspector; SetupUIDeferred then searches the scene for one.
    /// </summary>
    [SerializeField] private OdorCatalogDatabase odorCatalog;

    private enum GamePhase { Menu, Playing, Results }
    /// <summary>
    /// Drives which panel SetDisplay shows; OnCardClicked ignores input unless this is Playing.
    /// </summary>
    private GamePhase phase = GamePhase.Menu;

    private enum ClueMode { Master, Explorer, Discovery }

    /// <summary>
    /// Revealing marks a card flipped during the current sniff cooldown; CooldownRoutine turns it
    /// into FaceUp when the cooldown ends. Only FaceDown cards accept clicks.
    /// </summary>
    private enum CardState { FaceDown, Revealing, FaceUp, Matched }

    private class Card
    {
        /// <summary>
        /// Also shown as the scent name on a revealed card, and used in debug logs and the overlay.
        /// </summary>
        public string odorKey;
        public string smellsLike;
        public OdorAsset odorAsset;
        public CardState state;
        public VisualElement element;
        public Label label;
        public Label scentNameLabel;
        public Label smellsLikeLabel;
        /// <summary>
        /// Both cards built from the same catalog entry get the same pairId, the entry's index in
        /// the sampled list, so EvaluateMatch compares pairIds rather than odor keys.
        /// </summary>
        public int pairId;
    }

    private ClueMode currentClueMode = ClueMode.Master;

    /// <summary>
    /// Sniff cooldown length in seconds; CooldownRoutine counts it down one frame at a time.
    /// </summary>
    private const float ScentCooldown = 2f;
    /// <summary>
    /// Passed unchanged to both the device and the debug overlay for every odor played.
    /// </summary>
    private const float ScentIntensity = 200f;
    private const float MismatchDisplayTime = 1.5f;
    /// <summary>
    /// Target pair count; StartGame lowers totalPairs when the catalog yields fewer usable scents.
    /// </summary>
    private const int GridPairs = 8;
    private const int GridColumns = 4;

    private const int PointsMaster = 50;
    private const int PointsExplorer = 25;
    private const int PointsDiscovery = 10;

    private readonly List<Card> cards = new List<Card>();
    /// <summary>
    /// Holds the first card of the current attempt until the pair is matched or the mismatch delay
    /// ends; secondFlipped being non-null blocks all further clicks.
    /// </summary>
    private Card firstFlipped;
    private Card secondFlipped;
    private int pairsMatched;
    /// <summary>
    /// Can be lower than GridPairs; the game ends when pairsMatched reaches this value.
    /// </summary>
    private int totalPairs;
    /// <summary>
    /// Counts attempts, incremented only when a second card is flipped, so one move is one pair of
    /// flips.
    /// </summary>
    private int moveCount;
    private int score;
    private int pointsPerMatch;
    private float elapsedTime;

    /// <summary>
    /// True while a sniff cooldown runs; OnCardClicked rejects every click while it is set.
    /// </summary>
    private bool isCooldown;
    private float cooldownTimer;
    private Coroutine mismatchCoroutine;
    private Coroutine cooldownCoroutine;

    // UI refs
    private VisualElement root;
    private VisualElement menuPanel;
    private VisualElement gamePanel;
    private VisualElement resultsPanel;
    private VisualElement cardGrid;
    private VisualElement cooldownFill;
    private Label timerLabel;
    private Label movesLabel;
    private Label scoreLabel;
    private Label deviceIndicatorLabel;
    private Label cooldownLabel;
    private Label resultsTimeLabel;
    private Label resultsMovesLabel;
    private Label resultsAccuracyLabel;
    private Label resultsScoreLabel;
    private VisualElement deviceStatusDot;
    private Label deviceStatusLabel;

    private bool uiReady;
    /// <summary>
    /// Maps button names to the same actions registered on their clicked events, so
    /// HandleManualClick can run a button's action after locating it by hit testing.
    /// </summary>
    private readonly Dictionary<string, System.Action> buttonActions = new Dictionary<string, System.Action>();
    /// <summary>
    /// Saved on Init so OnDisable can put the device orientation back after forcing landscape.
    /// </summary>
    private ScreenOrientation previousOrientation;

    public override void Init(string specialMess = "")
    {
        previousOrientation = Screen.orientation;
        // Forces landscape for the card grid; OnDisable undoes this.
        Screen.orientation = ScreenOrientation.LandscapeLeft;

        uiReady = false;
        // Setup runs in a coroutine so it can wait a frame; until it finishes, uiReady stays false
        // and Update ignores mouse clicks.
        StartCoroutine(SetupUIDeferred());
    }

    public override void Init()
    {
        Init("");
    }

    public override void Init(bool shouldRefresh)
    {
        Init("");
    }

    IEnumerator SetupUIDeferred()
    {
        // Waits one frame before looking up components and querying elements.
        yield return null;

        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }

        if (odorCatalog == null)
        {
            odorCatalog = FindObjectOfType<OdorCatalogDatabase>();
        }

        if (uiDocument != null && uiDocument.rootVisualElement != null)
        {
            uiDocument.rootVisualElement.style.flexGrow = 1;
        }

        // Adds a PanelEventHandler to this GameObject when it has none, before any buttons are
        // wired.
        if (GetComponent<PanelEventHandler>() == null)
        {
            gameObject.AddComponent<PanelEventHandler>();
        }

        SetupUI();
        ShowPhase(GamePhase.Menu);
        UpdateDeviceStatus();
        uiReady = true;
    }

    private void SetupUI()
    {
        if (uiDocument == null)
        {
            Debug.LogError("[ScentMatch] uiDocument is null!");
            return;
        }

        VisualElement docRoot = uiDocument.rootVisualElement;
        if (docRoot == null)
        {
            Debug.LogError("[ScentMatch] rootVisualElement is null!");
            return;
        }

        // Uses an element named "root" when the layout has one; otherwise queries run against the
        // document's root itself.
        root = docRoot.Q("root") ?? docRoot;

        menuPanel = root.Q("menu-panel");
        deviceStatusDot = root.Q("device-status-dot");
        deviceStatusLabel = root.Q<Label>("device-status-label");

        // Each mode button starts a new game with its clue mode; the points per match follow from
        // that mode.
        WireButton("btn-master", () => StartGame(ClueMode.Master));
        WireButton("btn-explorer", () => StartGame(ClueMode.Explorer));
        WireButton("btn-discovery", () => StartGame(ClueMode.Discovery));
        WireButton("btn-exit", () => GoBack());

        gamePanel = root.Q("game-panel");
        timerLabel = root.Q<Label>("timer");
        movesLabel = root.Q<Label>("moves");
        scoreLabel = root.Q<Label>("score");
        deviceIndicatorLabel = root.Q<Label>("device-indicator");
        cardGrid = root.Q("card-grid");
        cooldownFill = root.Q("cooldown-fill");
        cooldownLabel = root.Q<Label>("cooldown-label");

        resultsPanel = root.Q("results-panel");
        resultsTimeLabel = root.Q<Label>("results-time");
        resultsMovesLabel = root.Q<Label>("results-moves");
        resultsAccuracyLabel = root.Q<Label>("results-accuracy");
        resultsScoreLabel = root.Q<Label>("results-score");

        WireButton("btn-back-game", () => GoBack());
        // Play again returns to the menu instead of restarting, so the player picks a clue mode
        // again.
        WireButton("btn-play-again", () => ShowPhase(GamePhase.Menu));
        WireButton("btn-back", () => GoBack());

        Debug.Log($"[ScentMatch] UI setup complete. menuPanel={menuPanel != null}, cardGrid={cardGrid != null}");
    }

    private void WireButton(string name, System.Action action)
    {
        // Lookup is by element name, so a renamed button in the layout only logs a warning and
        // stays inert.
        Button btn = root.Q<Button>(name);
        if (btn != null)
        {
            btn.clicked += action;
            buttonActions[name] = action;
        }
        else
        {
            Debug.LogWarning($"[ScentMatch] Button '{name}' not found!");
        }
    }

    private void ShowPhase(GamePhase newPhase)
    {
        phase = newPhase;
        // Exactly one panel is visible afterwards; a panel that was not found is skipped by
        // SetDisplay.
        SetDisplay(menuPanel, newPhase == GamePhase.Menu);
        SetDisplay(gamePanel, newPhase == GamePhase.Playing);
        SetDisplay(resultsPanel, newPhase == GamePhase.Results);

        if (newPhase == GamePhase.Menu)
        {
            // Connection status is re-read on every return to the menu, because a device may
            // connect or disconnect between games.
            UpdateDeviceStatus();
        }
    }

    private static void SetDisplay(VisualElement el, bool visible)
    {
        if (el != null)
        {
            el.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }

    private bool IsDeviceConnected()
    {
        return ConnectionManager.instance != null && ConnectionManager.instance.isConnected;
    }

    private void UpdateDeviceStatus()
    {
        bool connected = IsDeviceConnected();

        if (deviceStatusDot != null)
        {
            // Both state classes are removed first so the element never carries the two at once.
            deviceStatusDot.RemoveFromClassList("device-connected");
            deviceStatusDot.RemoveFromClassList("device-disconnected");
            deviceStatusDot.AddToClassList(connected ? "device-connected" : "device-disconnected");
        }

        if (deviceStatusLabel != null)
        {
            deviceStatusLabel.text = connected ? "Device connected" : "No device — text hints will show";
        }

        if (deviceIndicatorLabel != null)
        {
            deviceIndicatorLabel.text = connected ? "Scent active" : "No device";
        }
    }

    private void StartGame(ClueMode clueMode)
    {
        currentClueMode = clueMode;

        // Points per match shrink as hints grow: 50 in Master, 25 in Explorer, 10 in Discovery.
        switch (clueMode)
        {
            case ClueMode.Master: pointsPerMatch = PointsMaster; break;
            case ClueMode.Explorer: pointsPerMatch = PointsExplorer; break;
            case ClueMode.Discovery: pointsPerMatch = PointsDiscovery; break;
        }

        // Stops any cooldown or mismatch coroutine left from a previous game so it cannot act on
        // the new cards.
        StopAllGameCoroutines();
        cards.Clear();
        firstFlipped = null;
        secondFlipped = null;
        pairsMatched = 0;
        totalPairs = GridPairs;
        moveCount = 0;
        score = 0;
        elapsedTime = 0;
        isCooldown = false;
        cooldownTimer = 0;

        List<OdorCatalogDatabase.OdorCatalogEntry> sampledScents = GetGameScents(GridPairs);

        if (sampledScents.Count < GridPairs)
        {
            Debug.LogWarning($"[ScentMatch] Only found {sampledScents.Count} scents, need {GridPairs}. Using what's available.");
            // For example, if only 5 scents qualify, the game uses 5 pairs and 10 cards, and it
            // ends after 5 matches.
            totalPairs = sampledScents.Count;
        }

        List<Card> cardList = new List<Card>();

        // Each sampled entry becomes two cards with identical data and pairId i.
        for (int i = 0; i < totalPairs; i++)
        {
            OdorCatalogDatabase.OdorCatalogEntry entry = sampledScents[i];

            for (int j = 0; j < 2; j++)
            {
                cardList.Add(new Card
                {
                    odorKey = entry.OdorKey,
                    smellsLike = entry.SmellsLike,
                    odorAsset = entry.OdorAsset,
                    state = CardState.FaceDown,
                    pairId = i
                });
            }
        }

        // Fisher–Yates shuffle: Random.Range with int arguments excludes its maximum, so j lies in
        // 0..i. With 16 cards the first step swaps index 15 with any of 0..15.
        for (int i = cardList.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            Card tmp = cardList[i];
            cardList[i] = cardList[j];
            cardList[j] = tmp;
        }

        // Builds the UI elements and refills the cards list, which from here on holds the shuffled
        // order.
        BuildCardGrid(cardList, GridColumns);
        UpdateHeader();
        UpdateDeviceStatus();
        SetCooldownDisplay(0f, "");
        ShowPhase(GamePhase.Playing);
    }

    private List<OdorCatalogDatabase.OdorCatalogEntry> GetGameScents(int count)
    {
        List<OdorCatalogDatabase.OdorCatalogEntry> sampled = new List<OdorCatalogDatabase.OdorCatalogEntry>();

        // Returns an empty list, which makes StartGame set totalPairs to 0.
        if (odorCatalog == null || odorCatalog.Entries == null)
        {
            Debug.LogError("[ScentMatch] No odor catalog assigned!");
            return sampled;
        }

        // First pass keeps entries with a key and a non-blank UseInGames value; this pass does not
        // check OdorAsset.
        List<OdorCatalogDatabase.OdorCatalogEntry> pool = new List<OdorCatalogDatabase.OdorCatalogEntry>();

        foreach (OdorCatalogDatabase.OdorCatalogEntry entry in odorCatalog.Entries)
        {
            if (entry == null) continue;
            if (string.IsNullOrWhiteSpace(entry.OdorKey)) continue;
            if (string.IsNullOrWhiteSpace(entry.UseInGames)) continue;

            pool.Add(entry);
        }

        // When too few entries are flagged for games, the pool is rebuilt from every entry that
        // has a key and an odor asset, ignoring the flag.
        if (pool.Count < count)
        {
            pool.Clear();

            foreach (OdorCatalogDatabase.OdorCatalogEntry entry in odorCatalog.Entries)
            {
                if (entry == null) continue;
                if (string.IsNullOrWhiteSpace(entry.OdorKey)) continue;
                if (entry.OdorAsset == null) continue;

                pool.Add(entry);
            }
        }

        // Same Fisher–Yates shuffle as the cards, so each game draws a random subset of the pool.
        for (int i = pool.Count - 1; i > 0; i--)
        {
            int j = Random.Range(0, i + 1);
            OdorCatalogDatabase.OdorCatalogEntry tmp = pool[i];
            pool[i] = pool[j];
            pool[j] = tmp;
        }

        // Takes at most count entries; the caller checks the returned size.
        int take = Mathf.Min(count, pool.Count);
        for (int i = 0; i < take; i++)
        {
            sampled.Add(pool[i]);
        }

        return sampled;
    }

    private void BuildCardGrid(List<Card> cardList, int columns)
    {
        if (cardGrid == null) return;

        cardGrid.Clear();
        cards.Clear();

        // Integer ceiling division: 16 cards in 4 columns gives 4 rows, and 10 cards gives 3.
        int rows = (cardList.Count + columns - 1) / columns;
        int gap = 6;

        cardGrid.style.flexDirection = FlexDirection.Row;
        cardGrid.style.flexWrap = Wrap.Wrap;
        cardGrid.style.justifyContent = Justify.Center;
        cardGrid.style.alignContent = Align.Center;
        cardGrid.style.width = Length.Percent(100);

        // Leaves a margin for gaps: 4 columns gives 24% width per card, and 4 rows gives 23%
        // height.
        float cardWidthPercent = (100f / columns) - 1f;

        for (int i = 0; i < cardList.Count; i++)
        {
            Card card = cardList[i];

            VisualElement cardEl = new VisualElement();
            cardEl.AddToClassList("card");
            cardEl.AddToClassList("card--face-down");
            cardEl.style.width = Length.Percent(cardWidthPercent);
            cardEl.style.height = Length.Percent((100f / rows) - 2f);
            // gap is an int, so gap / 2 is 3 pixels on each side.
            cardEl.style.marginLeft = gap / 2;
            cardEl.style.marginRight = gap / 2;
            cardEl.style.marginTop = gap / 2;
            cardEl.style.marginBottom = gap / 2;

            Label hintLabel = new Label("?");
            hintLabel.AddToClassList("card-label");
            cardEl.Add(hintLabel);
            card.label = hintLabel;

            // Scent-name and smells-like labels are created hidden; FlipCardUp shows them
            // according to the clue mode.
            Label scentNameLabel = new Label(card.odorKey);
            scentNameLabel.AddToClassList("card-scent-name");
            scentNameLabel.style.display = DisplayStyle.None;
            cardEl.Add(scentNameLabel);
            card.scentNameLabel = scentNameLabel;

            // An empty smells-like value yields an empty label instead of a bare "Smells like: "
            // prefix.
            Label smellsLikeLabel = new Label(string.IsNullOrWhiteSpace(card.smellsLike) ? "" : "Smells like: " + card.smellsLike);
            smellsLikeLabel.AddToClassList("card-smells-like");
            smellsLikeLabel.style.display = DisplayStyle.None;
            cardEl.Add(smellsLikeLabel);
            card.smellsLikeLabel = smellsLikeLabel;

            card.element = cardEl;

            // Each callback binds the card it was built for and goes through the same guards as
            // manual clicks.
            Card capturedCard = card;
            cardEl.RegisterCallback<ClickEvent>(evt => OnCardClicked(capturedCard));

            cardGrid.Add(cardEl);
            cards.Add(card);
        }
    }

    private void OnCardClicked(Card card)
    {
        // Guards, in order: not playing, cooldown running, card already revealed or matched, or
        // two cards already waiting for evaluation or turn-back.
        if (phase != GamePhase.Playing) return;
        if (isCooldown) return;
        if (card.state != CardState.FaceDown) return;
        if (secondFlipped != null) return;

        if (firstFlipped == null)
        {
            firstFlipped = card;
            // The first card gets a cooldown only; no evaluation happens until a second card is
            // chosen.
            FlipCardUp(card, true);
            PlayScent(card);
            StartCooldown();
        }
        else if (card != firstFlipped)
        {
            secondFlipped = card;
            // The move is counted when the second card is chosen, before it is known whether the
            // cards match.
            moveCount++;

            FlipCardUp(card, true);
            PlayScent(card);
            // Evaluation waits until the second card's cooldown finishes, so the player sniffs it
            // fully first.
            StartCooldownThenEvaluate();
        }
    }

    private void FlipCardUp(Card card, bool revealing)
    {
        // With revealing true the card goes to Revealing; CooldownRoutine later moves it to FaceUp
        // without calling this method again.
        card.state = revealing ? CardState.Revealing : CardState.FaceUp;
        // Every state class is removed before one is added, so a card always carries a single
        // state class.
        card.element.RemoveFromClassList("card--face-down");
        card.element.RemoveFromClassList("card--face-up");
        card.element.RemoveFromClassList("card--revealing");
        card.element.RemoveFromClassList("card--matched");
        card.element.AddToClassList(revealing ? "card--revealing" : "card--face-up");

        // Master keeps the "?" so only the scent identifies the card; Explorer swaps it for the
        // scent name; Discovery also shows the smells-like text.
        switch (currentClueMode)
        {
            case ClueMode.Master:
                card.label.text = "?";
                card.label.style.display = DisplayStyle.Flex;
                card.scentNameLabel.style.display = DisplayStyle.None;
                card.smellsLikeLabel.style.display = DisplayStyle.None;
                break;

            case ClueMode.Explorer:
                card.label.style.display = DisplayStyle.None;
                card.scentNameLabel.style.display = DisplayStyle.Flex;
                card.smellsLikeLabel.style.display = DisplayStyle.None;
                break;

            case ClueMode.Discovery:
                card.label.style.display = DisplayStyle.None;
                card.scentNameLabel.style.display = DisplayStyle.Flex;
                card.smellsLikeLabel.style.display = DisplayStyle.Flex;
                break;
        }
    }

    private void FlipCardDown(Card card)
    {
        card.state = CardState.FaceDown;
        card.element.RemoveFromClassList("card--face-up");
        card.element.RemoveFromClassList("card--revealing");
        card.element.RemoveFromClassList("card--matched");
        card.element.AddToClassList("card--face-down");

        // Puts back the same look the card had when BuildCardGrid created it, whatever the clue
        // mode.
        card.label.text = "?";
        card.label.style.display = DisplayStyle.Flex;
        card.scentNameLabel.style.display = DisplayStyle.None;
        card.smellsLikeLabel.style.display = DisplayStyle.None;
    }

    private void MarkMatched(Card card)
    {
        card.state = CardState.Matched;
        card.element.RemoveFromClassList("card--face-down");
        card.element.RemoveFromClassList("card--face-up");
        card.element.RemoveFromClassList("card--revealing");
        card.element.AddToClassList("card--matched");

        // Matched cards show their scent name in every mode; the smells-like label keeps the
        // visibility FlipCardUp gave it.
        card.label.style.display = DisplayStyle.None;
        card.scentNameLabel.style.display = DisplayStyle.Flex;
    }

    private void PlayScent(Card card)
    {
        // A card without an odor asset plays nothing and is not logged to the overlay either; it
        // is matched only by position.
        if (card.odorAsset == null)
        {
            return;
        }

        // Visual tracker — always runs regardless of device state
        if (ScentDebugOverlay.instance != null)
        {
            ScentDebugOverlay.instance.LogPlayOdor(card.odorKey, ScentIntensity);
        }

        // The device is sent the odor only when the connection manager reports a connection.
        if (IsDeviceConnected())
        {
            ConnectionManager.instance.PlayOdor(card.odorAsset, ScentIntensity);
        }
    }

    private void StopScent()
    {
        if (ScentDebugOverlay.instance != null)
        {
            ScentDebugOverlay.instance.LogStopScent();
        }

        if (OdorantManager.instance != null)
        {
            // Clears pending odor commands on the odorant manager; this is how a playing scent is
            // stopped at the end of a cooldown or on exit.
            OdorantManager.instance.ClearCommands();
        }
    }

    // ---- Sniff cooldown ----

    private void StartCooldown()
    {
        // StartCooldown and StartCooldownThenEvaluate differ only in the flag passed to
        // CooldownRoutine.
        isCooldown = true;
        cooldownTimer = ScentCooldown;

        foreach (Card c in cards)
        {
            if (c.state == CardState.FaceDown)
            {
                // Only face-down cards are dimmed; CooldownRoutine strips this class from every
                // card when the cooldown ends.
                c.element.AddToClassList("card--disabled");
            }
        }

        if (cooldownCoroutine != null)
        {
            // Any running cooldown is stopped first so two countdowns never change the shared
            // timer at once.
            StopCoroutine(cooldownCoroutine);
        }
        cooldownCoroutine = StartCoroutine(CooldownRoutine(false));
    }

    private void StartCooldownThenEvaluate()
    {
        isCooldown = true;
        cooldownTimer = ScentCooldown;

        foreach (Card c in cards)
        {
            if (c.state == CardState.FaceDown)
            {
                c.element.AddToClassList("card--disabled");
            }
        }

        if (cooldownCoroutine != null)
        {
            StopCoroutine(cooldownCoroutine);
        }
        cooldownCoroutine = StartCoroutine(CooldownRoutine(true));
    }

    /// <summary>
    /// Counts cooldownTimer down by frame time and fills the bar. After 0.5 s of a 2 s cooldown the
    /// timer is 1.5 and the fill is 25% with "Sniffing... 1.5s". When the timer reaches zero the
    /// routine stops the scent, re-enables cards and, if asked, evaluates the pair.
    /// </summary>
    private IEnumerator CooldownRoutine(bool evaluateAfter)
    {
        float total = ScentCooldown;
        cooldownTimer = total;

        while (cooldownTimer > 0f)
        {
            cooldownTimer -= Time.deltaTime;
            // pct rises from 0 toward 1 as the timer falls; the timer can dip slightly below zero
            // on the last frame before the loop exits.
            float pct = 1f - (cooldownTimer / total);
            SetCooldownDisplay(pct, $"Sniffing... {cooldownTimer:F1}s");
            yield return null;
        }

        StopScent();
        SetCooldownDisplay(0f, "");
        // Cleared before evaluation, so clicks are allowed again unless secondFlipped still blocks
        // them.
        isCooldown = false;

        foreach (Card c in cards)
        {
            c.element.RemoveFromClassList("card--disabled");
        }

        // Both flipped cards move from Revealing to FaceUp here, and only the state class changes,
        // so their hint labels stay as they were.
        if (firstFlipped != null && firstFlipped.state == CardState.Revealing)
        {
            firstFlipped.element.RemoveFromClassList("card--revealing");
            firstFlipped.element.AddToClassList("card--face-up");
            firstFlipped.state = CardState.FaceUp;
        }
        if (secondFlipped != null && secondFlipped.state == CardState.Revealing)
        {
            secondFlipped.element.RemoveFromClassList("card--revealing");
            secondFlipped.element.AddToClassList("card--face-up");
            secondFlipped.state = CardState.FaceUp;
        }

        if (evaluateAfter)
        {
            // Runs only after the second card's cooldown; the first card's cooldown never
            // evaluates.
            EvaluateMatch();
        }

        cooldownCoroutine = null;
    }

    private void SetCooldownDisplay(float pct, string text)
    {
        if (cooldownFill != null)
            cooldownFill.style.width = Length.Percent(pct * 100f);
        if (cooldownLabel != null)
            cooldownLabel.text = text;
    }

    // ---- Match logic ----

    private void EvaluateMatch()
    {
        if (firstFlipped == null || secondFlipped == null) return;

        // A match clears both slots at once, so the next click can start a new pair without
        // waiting.
        if (firstFlipped.pairId == secondFlipped.pairId)
        {
            MarkMatched(firstFlipped);
            MarkMatched(secondFlipped);
            pairsMatched++;
            score += pointsPerMatch;
            firstFlipped = null;
            secondFlipped = null;
            UpdateHeader();

            // Results appear as soon as the last pair is matched; with 8 pairs in Master mode the
            // score is 400.
            if (pairsMatched >= totalPairs)
            {
                ShowResults();
            }
        }
        else
        {
            if (mismatchCoroutine != null)
            {
                StopCoroutine(mismatchCoroutine);
            }
            // Both cards stay visible for MismatchDisplayTime while secondFlipped keeps blocking
            // clicks.
            mismatchCoroutine = StartCoroutine(MismatchRoutine());
        }
    }

    private IEnumerator MismatchRoutine()
    {
        yield return new WaitForSeconds(MismatchDisplayTime);

        // Null checks cover the case where a new game cleared the slots while this routine waited.
        if (firstFlipped != null) FlipCardDown(firstFlipped);
        if (secondFlipped != null) FlipCardDown(secondFlipped);

        firstFlipped = null;
        secondFlipped = null;
        mismatchCoroutine = null;
    }

    // ---- Game loop ----

    private void Update()
    {
        if (phase == GamePhase.Playing)
        {
            // Game time accumulates only in the Playing phase and includes sniff cooldowns.
            elapsedTime += Time.deltaTime;
            UpdateHeader();
        }

        // Polls the left mouse button on every frame once setup has finished, hit-testing the
        // panel in HandleManualClick alongside the UI Toolkit callbacks.
        if (Input.GetMouseButtonDown(0) && uiReady)
        {
            HandleManualClick();
        }
    }

    private void HandleManualClick()
    {
        if (uiDocument == null) return;

        VisualElement rootEl = uiDocument.rootVisualElement;
        if (rootEl == null) return;

        IPanel panel = rootEl.panel;
        if (panel == null) return;

        Vector2 screenPos = Input.mousePosition;
        // Input.mousePosition counts y from the bottom of the screen, while the panel conversion
        // expects y counted from the top, so y is flipped.
        screenPos.y = Screen.height - screenPos.y;
        Vector2 panelPos = RuntimePanelUtils.ScreenToPanel(panel, screenPos);

        VisualElement hit = panel.Pick(panelPos);
        if (hit == null) return;

        VisualElement el = hit;
        // Walks from the picked element up through its parents, so a click on a label inside a
        // card or button still reaches that card or button. A named button with a stored action
        // wins over a card class.
        while (el != null)
        {
            if (el is Button && !string.IsNullOrEmpty(el.name))
            {
                System.Action action;
                if (buttonActions.TryGetValue(el.name, out action))
                {
                    Debug.Log($"[ScentMatch] Manual click → button '{el.name}'");
                    action();
                    return;
                }
            }

            if (el.ClassListContains("card"))
            {
                // Matches by element identity against the cards list, so only cards of the current
                // game are found.
                Card card = cards.Find(c => c.element == el);
                if (card != null)
                {
                    Debug.Log($"[ScentMatch] Manual click → card '{card.odorKey}'");
                    // A card already revealed by its own click callback is rejected here by the
                    // FaceDown and cooldown guards.
                    OnCardClicked(card);
                    return;
                }
            }

            el = el.parent;
        }
    }

    private void UpdateHeader()
    {
        // Time is floored to whole seconds, so 12.9 s reads "Time: 12s".
        if (timerLabel != null) timerLabel.text = $"Time: {Mathf.FloorToInt(elapsedTime)}s";
        if (movesLabel != null) movesLabel.text = $"Moves: {moveCount}";
        if (scoreLabel != null) scoreLabel.text = $"Score: {score}";
    }

    private void ShowResults()
    {
        StopAllGameCoroutines();
        StopScent();

        int finalTime = Mathf.FloorToInt(elapsedTime);
        // Accuracy is pairs divided by moves: 8 pairs found in 12 moves gives 66.7, shown as
        // "67%". A perfect game reads 100%.
        float accuracy = totalPairs > 0 ? ((float)totalPairs / (float)moveCount) * 100f : 0f;

        string modeName = currentClueMode == ClueMode.Master ? "Master" :
                          currentClueMode == ClueMode.Explorer ? "Explorer" : "Discovery";

        if (resultsTimeLabel != null) resultsTimeLabel.text = $"Time: {finalTime}s";
        if (resultsMovesLabel != null) resultsMovesLabel.text = $"Moves: {moveCount}";
        if (resultsAccuracyLabel != null) resultsAccuracyLabel.text = $"Accuracy: {accuracy:F0}%";
        // The mode and its points per match are shown with the score so scores from different
        // modes can be told apart.
        if (resultsScoreLabel != null) resultsScoreLabel.text = $"Score: {score} pts  ({modeName} mode — {pointsPerMatch} pts/match)";

        ShowPhase(GamePhase.Results);
    }

    private void GoBack()
    {
        // Stops coroutines and scent before leaving so nothing keeps playing after the screen
        // changes.
        StopAllGameCoroutines();
        StopScent();

        if (ScreenManager.instance != null)
        {
            // Loads the screen by name through the screen manager; nothing is loaded when no
            // manager instance exists.
            ScreenManager.instance.LoadScreen("Screen_MinigamesMenu", "");
        }
    }

    private void StopAllGameCoroutines()
    {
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
        // Clears the cooldown flag, since the stopped coroutine will never reach the line that
        // clears it.
        isCooldown = false;
    }

    private void OnDisable()
    {
        // Also covers leaving by other means than GoBack, so scent and coroutines stop whenever
        // this component is disabled.
        StopAllGameCoroutines();
        StopScent();
        // The orientation is not restored when the saved value is Unknown.
        if (previousOrientation != ScreenOrientation.Unknown)
        {
            Screen.orientation = previousOrientation;
        }
    }
}
