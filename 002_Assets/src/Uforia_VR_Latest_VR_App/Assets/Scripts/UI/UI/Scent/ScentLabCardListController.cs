/*
 * Builds a grid of scent cards under row containers and keeps each card's label, catalog art and
 * device channel setting in step with the scent name the connected device reports for that
 * channel. A card's slot index is also its device channel index. OnEnable subscribes to static
 * device events, builds the cards, fills a per-channel name cache from DeviceStatus and refreshes
 * every card. Update rebinds to the current app-manager and connection-manager singletons and
 * polls readiness. A BLE connect, a cartridge refresh or the device becoming ready starts a
 * coroutine that asks the device for each channel's name in turn, and each reply updates one card.
 */
using System.Collections;
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.Events;

[DisallowMultipleComponent]
public class ScentLabCardListController : MonoBehaviour
{
    /// <summary>
    /// Matched as a case-insensitive substring by FindDeepChildContains, so any object whose name
    /// contains this text is taken as the rows container when none is assigned.
    /// </summary>
    private const string DefaultRowsContainerName = "Container Available Scents to Sa";
    private const string DefaultRowName = "Content Available Scent Samples";

    [Header("Layout")]
    [SerializeField] private Transform rowsContainer;
    /// <summary>
    /// Rows are filled in list order. When the list is empty, it is rebuilt from rowsContainer's
    /// direct children whose names contain DefaultRowName.
    /// </summary>
    [SerializeField] private List<Transform> rowContainers = new List<Transform>();
    /// <summary>
    /// With 4 columns and 16 slots, EnsureCardsBuilt needs ceil(16/4) = 4 rows.
    /// </summary>
    [SerializeField] private int columnsPerRow = 4;
    [SerializeField] private int totalSlots = 16;
    [SerializeField] private bool clearRowsBeforePopulate = true;

    [Header("Card Prefab")]
    [SerializeField] private ScentLabScentCardController cardPrefab;

    [Header("Catalog")]
    [SerializeField] private OdorCatalogDatabase odorCatalog;
    [SerializeField] private bool logMissingCatalogKeys = false;

    [Header("Refresh")]
    [SerializeField] private bool requestScentNamesOnEnable = true;
    [SerializeField] private bool requestScentNamesOnCartridgeRefresh = true;
    /// <summary>
    /// RequestAllScentNamesRoutine raises this to at least 0.04 seconds, so the default 0.03 still
    /// gives a 0.04-second gap between requests.
    /// </summary>
    [SerializeField] private float scentNameRequestDelaySeconds = 0.03f;

    private readonly List<ScentLabScentCardController> spawnedCards = new List<ScentLabScentCardController>();
    private readonly HashSet<string> missingCatalogKeysLogged = new HashSet<string>();
    /// <summary>
    /// Maps a channel index to a trimmed scent name. It is cleared on BLE connect and on cartridge
    /// refresh, so names from an earlier device or cartridge are dropped before the cache is
    /// re-primed.
    /// </summary>
    private readonly Dictionary<int, string> scentNamesByChannel = new Dictionary<int, string>();

    private Coroutine scentNameRequestRoutine;
    /// <summary>
    /// Keeps the static listeners from being added twice when OnEnable runs again.
    /// </summary>
    private bool listenersBound;
    private bool layoutBuilt;
    /// <summary>
    /// Starts true, so an initial ready report is not seen as a false-to-true change. Binding,
    /// connect and cartridge refresh overwrite it.
    /// </summary>
    private bool lastKnownReadyState = true;
    /// <summary>
    /// These are the instances whose events are currently subscribed. EnsureRuntimeBindings
    /// compares them with the singletons on every frame, so a replaced manager is unsubscribed and
    /// the new one is subscribed.
    /// </summary>
    private ConnectionManager boundConnectionManager;
    private QuariraAppManager boundAppManager;

    private void OnValidate()
    {
        AutoWireReferences();
    }

    private void Awake()
    {
        AutoWireReferences();
    }

    private void OnEnable()
    {
        AutoWireReferences();

        // Everything below needs play mode. It instantiates cards, subscribes to runtime
        // singletons and starts coroutines.
        if (!Application.isPlaying)
        {
            return;
        }

        BindListeners();
        EnsureCardsBuilt();
        PrimeScentNameCacheFromDeviceStatus();
        RefreshAllCards();

        // The per-channel request sweep is skipped when DeviceStatus already holds a name for
        // every required channel and cartridge presence is known.
        if (requestScentNamesOnEnable && !HasCompleteCachedScentNames())
        {
            RequestAllScentNames();
        }
    }

    private void OnDisable()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        UnbindListeners();
        StopScentNameRequestRoutine();
    }

    private void Update()
    {
        if (!Application.isPlaying || !isActiveAndEnabled)
        {
            return;
        }

        // Bindings are re-checked each frame because the manager singletons may be created or
        // replaced after this component is enabled.
        EnsureRuntimeBindings();
        PollConnectionReadyState();
    }

    /// <summary>
    /// Unlike OnEnable, this requests names even when the cache is complete. CanRequestScentNames
    /// still gates the request.
    /// </summary>
    [ContextMenu("Refresh Scent Lab Cards")]
    public void RefreshNow()
    {
        EnsureCardsBuilt();
        PrimeScentNameCacheFromDeviceStatus();
        RefreshAllCards();
        RequestAllScentNames();
    }

    private void BindListeners()
    {
        // The static events are already subscribed, but the per-instance bindings may be stale, so
        // they are still refreshed.
        if (listenersBound)
        {
            EnsureRuntimeBindings();
            return;
        }

        SELDEREXMessage.OnScentNameReceived.AddListener(HandleScentNameReceived);
        DeviceStatus.OnInitComplete += HandleDeviceInitComplete;
        listenersBound = true;
        EnsureRuntimeBindings();
    }

    private void UnbindListeners()
    {
        if (!listenersBound)
        {
            return;
        }

        SELDEREXMessage.OnScentNameReceived.RemoveListener(HandleScentNameReceived);
        DeviceStatus.OnInitComplete -= HandleDeviceInitComplete;
        UnbindRuntimeBindings();
        listenersBound = false;
    }

    private void HandleDeviceInitComplete(bool success)
    {
        // A failed init leaves the cache and the cards as they are.
        if (!success)
        {
            return;
        }

        PrimeScentNameCacheFromDeviceStatus();
        RefreshAllCards();

        // This reuses the on-enable flag, so turning off requestScentNamesOnEnable also stops the
        // request sweep after device init.
        if (requestScentNamesOnEnable && !HasCompleteCachedScentNames())
        {
            RequestAllScentNames();
        }
    }

    private void OnDeviceConnected()
    {
        // Marking the device not ready lets the next ready report count as becoming ready and
        // trigger requests.
        lastKnownReadyState = false;
        scentNamesByChannel.Clear();
        PrimeScentNameCacheFromDeviceStatus();
        RefreshAllCards();
        RequestAllScentNames();
    }

    private void OnCartridgeRefreshed()
    {
        lastKnownReadyState = false;

        // When the cartridge is known to be absent, any running sweep is stopped. Otherwise the
        // device is asked for the cartridge serial and name.
        if (IsKnownCartridgeMissing())
        {
            StopScentNameRequestRoutine();
        }
        else if (DeviceStatus.instance != null && CanRequestScentNames())
        {
            DeviceStatus.instance.GetCartridgeSerial();
            DeviceStatus.instance.GetCartridgeName();
        }

        // The cache is cleared either way, so cards fall back to DeviceStatus names or to "Scent
        // N" until replies arrive.
        scentNamesByChannel.Clear();
        PrimeScentNameCacheFromDeviceStatus();
        RefreshAllCards();

        if (requestScentNamesOnCartridgeRefresh)
        {
            RequestAllScentNames();
        }
    }

    /// <summary>
    /// Fills only references that are null or empty, so values set in the inspector are kept. It
    /// runs in OnValidate, Awake and OnEnable.
    /// </summary>
    private void AutoWireReferences()
    {
        if (rowsContainer == null)
        {
            Transform found = FindDeepChildContains(transform, DefaultRowsContainerName);
            if (found != null)
            {
                rowsContainer = found;
            }
        }

        if (rowContainers == null || rowContainers.Count == 0)
        {
            if (rowsContainer != null)
            {
                rowContainers = new List<Transform>();
                for (int i = 0; i < rowsContainer.childCount; i++)
                {
                    Transform child = rowsContainer.GetChild(i);
                    if (child == null)
                    {
                        continue;
                    }

                    if (child.name.IndexOf(DefaultRowName, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rowContainers.Add(child);
                    }
                }
            }
        }

        if (odorCatalog == null)
        {
            // Passing true lets the search include inactive objects.
            odorCatalog = FindObjectOfType<OdorCatalogDatabase>(true);
        }

        // Uses the first scent card found under any row, inactive ones included, as the template
        // for new cards.
        if (cardPrefab == null && rowContainers != null)
        {
            for (int i = 0; i < rowContainers.Count; i++)
            {
                Transform row = rowContainers[i];
                if (row == null)
                {
                    continue;
                }

                ScentLabScentCardController template = row.GetComponentInChildren<ScentLabScentCardController>(true);
                if (template != null)
                {
                    cardPrefab = template;
                    break;
                }
            }
        }
    }

    private void EnsureCardsBuilt()
    {
        // The grid is built once. When fewer than totalSlots cards were made, for example because
        // rows were missing, each call tries to build it again.
        if (layoutBuilt && spawnedCards.Count == totalSlots)
        {
            return;
        }

        if (!ValidateRequiredReferences())
        {
            return;
        }

        if (clearRowsBeforePopulate)
        {
            ClearRows();
        }

        spawnedCards.Clear();

        // Example: 16 slots and 4 columns need 4 rows. With only 3 containers, the min gives 3
        // rows and 12 cards, and the warning below fires.
        int requiredRows = Mathf.Min(Mathf.CeilToInt(totalSlots / (float)Mathf.Max(1, columnsPerRow)), rowContainers.Count);
        int spawnedCount = 0;
        for (int row = 0; row < requiredRows; row++)
        {
            Transform rowTransform = rowContainers[row];
            // A null row still counts toward requiredRows, so its slots are lost rather than moved
            // to a later row.
            if (rowTransform == null)
            {
                continue;
            }

            for (int column = 0; column < columnsPerRow; column++)
            {
                if (spawnedCount >= totalSlots)
                {
                    break;
                }

                ScentLabScentCardController card = Instantiate(cardPrefab, rowTransform);
                // Resets the name so the "(Clone)" suffix that Instantiate appends is dropped.
                card.name = cardPrefab.name;
                spawnedCards.Add(card);
                spawnedCount++;
            }
        }

        if (spawnedCount < totalSlots)
        {
            Debug.LogWarning($"[{nameof(ScentLabCardListController)}] Built {spawnedCount}/{totalSlots} cards. Check row containers on {name}.", this);
        }

        // This is set even when the build was short. The count check above then triggers the
        // rebuild attempts.
        layoutBuilt = true;
    }

    private bool ValidateRequiredReferences()
    {
        if (rowContainers == null || rowContainers.Count == 0)
        {
            Debug.LogWarning($"[{nameof(ScentLabCardListController)}] No row containers assigned on {name}.", this);
            return false;
        }

        if (cardPrefab == null)
        {
            Debug.LogWarning($"[{nameof(ScentLabCardListController)}] Card prefab is missing on {name}. Assign 'Card Scent For ScentLab' prefab.", this);
            return false;
        }

        return true;
    }

    private void ClearRows()
    {
        for (int rowIndex = 0; rowIndex < rowContainers.Count; rowIndex++)
        {
            Transform row = rowContainers[rowIndex];
            if (row == null)
            {
                continue;
            }

            // Destroy takes effect at the end of the frame, so the destroyed children stay in the
            // hierarchy until then.
            for (int childIndex = row.childCount - 1; childIndex >= 0; childIndex--)
            {
                Transform child = row.GetChild(childIndex);
                if (child == null)
                {
                    continue;
                }

                Destroy(child.gameObject);
            }
        }
    }

    private void RefreshAllCards()
    {
        if (spawnedCards.Count == 0)
        {
            return;
        }

        for (int slot = 0; slot < spawnedCards.Count; slot++)
        {
            RefreshCard(slot, null);
        }
    }

    /// <summary>
    /// Resolves the slot's name, looks up its catalog art and colour, configures the card, then
    /// pushes that channel's enabled state to the device. Out-of-range slots and destroyed cards
    /// are ignored.
    /// </summary>
    private void RefreshCard(int slotIndex, string overrideName)
    {
        if (slotIndex < 0 || slotIndex >= spawnedCards.Count)
        {
            return;
        }

        ScentLabScentCardController card = spawnedCards[slotIndex];
        if (card == null)
        {
            return;
        }

        string scentName = ResolveScentName(slotIndex, overrideName);
        OdorCatalogDatabase.OdorCatalogEntry entry = ResolveCatalogEntry(scentName);
        OdorAsset odorAsset = entry != null ? entry.OdorAsset : null;
        Sprite imageAsset = entry != null ? entry.ImageAsset : null;
        // A catalog colour with zero alpha counts as unset, and null is passed to the card
        // instead.
        Color? uiBaseColor = entry != null && entry.UiBaseColor.a > 0f
            ? entry.UiBaseColor
            : (Color?)null;

        // HashSet.Add returns false for a key that was already logged, so each trimmed key is
        // reported at most once per component lifetime.
        if (logMissingCatalogKeys && odorCatalog != null && !string.IsNullOrWhiteSpace(scentName) && entry == null && missingCatalogKeysLogged.Add(scentName.Trim()))
        {
            Debug.Log($"[{nameof(ScentLabCardListController)}] No catalog entry for scent key '{scentName}'.");
        }

        card.ConfigureCard(slotIndex, scentName, odorAsset, imageAsset, uiBaseColor);
        ApplyDesiredDeviceSettingsForCard(slotIndex, scentName);
    }

    /// <summary>
    /// Sources are tried in priority order: a non-blank override, which is also cached, then the
    /// cache, then DeviceStatus channel data, which is cached as it is read. Example: slot 2 with
    /// no override, no cache entry and a blank device name returns "Scent 3".
    /// </summary>
    private string ResolveScentName(int slotIndex, string overrideName)
    {
        if (!string.IsNullOrWhiteSpace(overrideName))
        {
            string normalized = overrideName.Trim();
            scentNamesByChannel[slotIndex] = normalized;
            return normalized;
        }

        if (scentNamesByChannel.TryGetValue(slotIndex, out string cachedName) && !string.IsNullOrWhiteSpace(cachedName))
        {
            return cachedName.Trim();
        }

        if (DeviceStatus.instance != null && DeviceStatus.instance.channelData != null && slotIndex >= 0 && slotIndex < DeviceStatus.instance.channelData.Count)
        {
            string channelName = DeviceStatus.instance.channelData[slotIndex].name;
            if (!string.IsNullOrWhiteSpace(channelName))
            {
                string normalized = channelName.Trim();
                scentNamesByChannel[slotIndex] = normalized;
                return normalized;
            }
        }

        // The fallback label is not cached, so a later device name can still replace it.
        return $"Scent {slotIndex + 1}";
    }

    private OdorCatalogDatabase.OdorCatalogEntry ResolveCatalogEntry(string scentName)
    {
        if (odorCatalog == null || string.IsNullOrWhiteSpace(scentName))
        {
            return null;
        }

        if (odorCatalog.TryGetEntry(scentName.Trim(), out OdorCatalogDatabase.OdorCatalogEntry entry))
        {
            return entry;
        }

        return null;
    }

    private void HandleScentNameReceived(string scentName, int channelIndex)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        // Channels past totalSlots have no card, so their replies are dropped.
        if (channelIndex < 0 || channelIndex >= totalSlots)
        {
            return;
        }

        // A blank reply does not erase a cached name. RefreshCard then falls back to the cache or
        // to DeviceStatus.
        if (!string.IsNullOrWhiteSpace(scentName))
        {
            scentNamesByChannel[channelIndex] = scentName.Trim();
        }

        RefreshCard(channelIndex, scentName);
    }

    /// <summary>
    /// With a preferences service present, the enabled state is handed to that service. Otherwise,
    /// a device that supports channel volume gets volume 0 for disabled channels and no change for
    /// enabled ones. Any other device gets an explicit enable or disable. Channels are limited to
    /// 0–15 here.
    /// </summary>
    private void ApplyDesiredDeviceSettingsForCard(int channelIndex, string scentName)
    {
        if (ConnectionManager.instance == null || channelIndex < 0 || channelIndex >= 16)
        {
            return;
        }

        bool isEnabled = ScentLabScentCardController.IsScentEnabled(scentName);
        QuariraPreferencesService preferencesService = QuariraPreferencesService.Instance;
        if (preferencesService != null)
        {
            preferencesService.ApplyScentLabChannelEnabledState(scentName, channelIndex, isEnabled);
            return;
        }

        if (QuariraPreferencesService.DeviceSupportsChannelVolume())
        {
            if (!isEnabled)
            {
                QuariraAppDeviceSettingsProtocol.SetChannelVolume(ConnectionManager.instance, channelIndex, 0, sendIfConnected: true);
            }
            return;
        }
        QuariraAppDeviceSettingsProtocol.SetChannelEnabled(ConnectionManager.instance, channelIndex, isEnabled, sendIfConnected: true);
    }

    private void RequestAllScentNames()
    {
        // Stops any earlier sweep first, so at most one sweep started by this component runs at a
        // time.
        StopScentNameRequestRoutine();

        if (!CanRequestScentNames())
        {
            return;
        }

        scentNameRequestRoutine = StartCoroutine(RequestAllScentNamesRoutine());
    }

    private IEnumerator RequestAllScentNamesRoutine()
    {
        // Example: totalSlots 20 sends 16 requests, and totalSlots 0 still sends 1.
        int count = Mathf.Clamp(totalSlots, 1, 16);
        float wait = Mathf.Max(0.04f, scentNameRequestDelaySeconds);

        for (int i = 0; i < count; i++)
        {
            // Re-checked before each send, so a disconnect, onboarding or a removed cartridge
            // mid-sweep ends it early.
            if (!CanRequestScentNames())
            {
                yield break;
            }

            ConnectionManager.instance.SendData(MessageTypes.GET_SCENT_NAME, i);
            if (wait > 0f)
            {
                yield return new WaitForSeconds(wait);
            }
        }

        // Clearing the handle tells StopScentNameRequestRoutine that nothing is running.
        scentNameRequestRoutine = null;
    }

    /// <summary>
    /// Copies non-blank device names into the cache for channels below both totalSlots and the
    /// channel count. A blank device name leaves any cached name in place.
    /// </summary>
    private void PrimeScentNameCacheFromDeviceStatus()
    {
        if (DeviceStatus.instance == null || DeviceStatus.instance.channelData == null)
        {
            return;
        }

        int count = Mathf.Min(totalSlots, DeviceStatus.instance.channelData.Count);
        for (int i = 0; i < count; i++)
        {
            string deviceName = DeviceStatus.instance.channelData[i].name;
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                scentNamesByChannel[i] = deviceName.Trim();
            }
        }
    }

    /// <summary>
    /// Reads DeviceStatus rather than the local cache. It is true only when cartridge presence is
    /// known and the cartridge is present, init data is loaded, and the first 1–16 channels all
    /// have non-blank names.
    /// </summary>
    private bool HasCompleteCachedScentNames()
    {
        if (IsKnownCartridgeMissing())
        {
            return false;
        }

        QuariraAppManager appManager = QuariraAppManager.Instance;
        if (appManager == null || !appManager.HasKnownCartridgePresence)
        {
            return false;
        }

        if (DeviceStatus.instance == null || !DeviceStatus.instance.initDataLoaded || DeviceStatus.instance.channelData == null)
        {
            return false;
        }

        int required = Mathf.Clamp(totalSlots, 1, 16);
        if (DeviceStatus.instance.channelData.Count < required)
        {
            return false;
        }

        for (int i = 0; i < required; i++)
        {
            if (string.IsNullOrWhiteSpace(DeviceStatus.instance.channelData[i].name))
            {
                return false;
            }
        }

        return true;
    }

    private void StopScentNameRequestRoutine()
    {
        if (scentNameRequestRoutine == null)
        {
            return;
        }

        StopCoroutine(scentNameRequestRoutine);
        scentNameRequestRoutine = null;
    }

    /// <summary>
    /// Moves each subscription when its singleton differs from the bound instance. The app manager
    /// is checked first, so it is still rebound when the connection manager is unchanged.
    /// </summary>
    private void EnsureRuntimeBindings()
    {
        QuariraAppManager appManager = QuariraAppManager.Instance;
        if (appManager != boundAppManager)
        {
            if (boundAppManager != null)
            {
                boundAppManager.CartridgeRefreshEvent.RemoveListener(OnCartridgeRefreshed);
            }

            boundAppManager = appManager;
            if (boundAppManager != null)
            {
                boundAppManager.CartridgeRefreshEvent.AddListener(OnCartridgeRefreshed);
            }
        }

        ConnectionManager connectionManager = ConnectionManager.instance;
        if (connectionManager == boundConnectionManager)
        {
            return;
        }

        if (boundConnectionManager != null)
        {
            boundConnectionManager.OnBLEConnected.RemoveListener(OnDeviceConnected);
            boundConnectionManager.OnDeviceReadyStateChanged.RemoveListener(HandleDeviceReadyStateChanged);
        }

        boundConnectionManager = connectionManager;

        if (boundConnectionManager != null)
        {
            boundConnectionManager.OnBLEConnected.AddListener(OnDeviceConnected);
            boundConnectionManager.OnDeviceReadyStateChanged.AddListener(HandleDeviceReadyStateChanged);
            // Reading readiness at bind time keeps PollConnectionReadyState from seeing a change
            // that happened before binding.
            lastKnownReadyState = boundConnectionManager.CanAcceptNextOdorCommand;
        }
    }

    private void UnbindRuntimeBindings()
    {
        if (boundAppManager != null)
        {
            boundAppManager.CartridgeRefreshEvent.RemoveListener(OnCartridgeRefreshed);
            boundAppManager = null;
        }

        if (boundConnectionManager != null)
        {
            boundConnectionManager.OnBLEConnected.RemoveListener(OnDeviceConnected);
            boundConnectionManager.OnDeviceReadyStateChanged.RemoveListener(HandleDeviceReadyStateChanged);
            boundConnectionManager = null;
        }
    }

    /// <summary>
    /// Acts only on a false-to-true change. Example: the last state was false and isReady is true,
    /// so if names are incomplete and requests are allowed, the cartridge serial, cartridge name
    /// and all scent names are requested.
    /// </summary>
    private void HandleDeviceReadyStateChanged(bool isReady)
    {
        bool becameReady = !lastKnownReadyState && isReady;
        lastKnownReadyState = isReady;

        if (!becameReady || IsKnownCartridgeMissing())
        {
            return;
        }

        if (!HasCompleteCachedScentNames())
        {
            if (!CanRequestScentNames())
            {
                return;
            }

            if (DeviceStatus.instance != null)
            {
                DeviceStatus.instance.GetCartridgeSerial();
                DeviceStatus.instance.GetCartridgeName();
            }
            RequestAllScentNames();
        }
    }

    /// <summary>
    /// Backs up the ready-state event. While connected, any readiness change not yet seen is routed
    /// through the same handler, which also updates lastKnownReadyState so the change is not
    /// handled twice.
    /// </summary>
    private void PollConnectionReadyState()
    {
        ConnectionManager connectionManager = boundConnectionManager != null ? boundConnectionManager : ConnectionManager.instance;
        if (connectionManager == null || !connectionManager.isConnected)
        {
            return;
        }

        bool isReady = connectionManager.CanAcceptNextOdorCommand;
        if (isReady == lastKnownReadyState)
        {
            return;
        }

        HandleDeviceReadyStateChanged(isReady);
    }

    /// <summary>
    /// Requests are allowed only when connected, init data is loaded, no critical metadata load is
    /// running, no mobile or desktop onboarding suppresses loading, and the cartridge is not known
    /// to be missing.
    /// </summary>
    private static bool CanRequestScentNames()
    {
        return ConnectionManager.instance != null
            && ConnectionManager.instance.isConnected
            && DeviceStatus.instance != null
            && DeviceStatus.instance.initDataLoaded
            && !QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress
            && !MainMobileFlowController.SuppressGlobalAppLoadingForMobileOnboarding
            && !DesktopSetupFlowController.SuppressGlobalAppLoadingForDesktopOnboarding
            && !IsKnownCartridgeMissing();
    }

    /// <summary>
    /// Unknown presence counts as not missing. Only a known presence with no cartridge inserted
    /// returns true.
    /// </summary>
    private static bool IsKnownCartridgeMissing()
    {
        return QuariraAppManager.Instance != null
            && QuariraAppManager.Instance.HasKnownCartridgePresence
            && !QuariraAppManager.Instance.HasCartridgeInserted;
    }

    /// <summary>
    /// Depth-first pre-order search that checks the root itself before its children and returns the
    /// first case-insensitive substring match.
    /// </summary>
    private static Transform FindDeepChildContains(Transform root, string partialName)
    {
        if (root == null || string.IsNullOrEmpty(partialName))
        {
            return null;
        }

        if (root.name.IndexOf(partialName, System.StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindDeepChildContains(root.GetChild(i), partialName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
