/*
 * Shows a cassette status panel: the cartridge name, a best-by date three months after the
 * first-use date, and one gauge row per channel whose fill, colour and icon come from DeviceStatus
 * channel data. A refresh starts from OnModalOpened, the init-complete event, a cartridge-swap
 * event or the Update poll. BeginRefreshCartridgeInfo picks which device reads to send, records
 * which responses it expects, shows the loading blocker and starts a coroutine that sends requests
 * 40 ms apart. HandleResponse and HandleScentNameReceived tick off arriving responses; once all
 * expected ones are in, the panel redraws and CompleteRefreshRequest clears the in-flight state,
 * as Update also does on disconnect or watchdog timeout.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

using SELDEREX;
using SELDEREX.API;
/// <summary>
/// Row i of items always shows DeviceStatus.channelData[i]; in dynamic-row mode items is rebuilt
/// from the rows container on each redraw, otherwise it holds every ScentGaugeStatusItem found
/// under this object.
/// </summary>
public class CassetteGaugePanelController : MonoBehaviour
{
    /// <summary>
    /// Full also reads serial, name and possibly dates before the per-channel reads; DynamicOnly
    /// sends only the per-channel reads and expects only burst-count responses.
    /// </summary>
    private enum CartridgeRefreshScope
    {
        Full = 0,
        DynamicOnly = 1
    }

    [Header("Items")]
    [SerializeField] private bool autoWireOnValidate = true;
    [SerializeField] private List<ScentGaugeStatusItem> items = new List<ScentGaugeStatusItem>();
    /// <summary>
    /// Searched depth-first under this transform by exact name; if it is empty or not found, this
    /// transform itself becomes the rows container.
    /// </summary>
    [SerializeField] private string dynamicRowsContainerName = "Content Mobile Details List of S";
    /// <summary>
    /// Only children with exactly this name count as dynamic rows, and new rows are renamed to it;
    /// an empty or blank name makes every child of the container count.
    /// </summary>
    [SerializeField] private string dynamicRowName = "Mobile List Item Scent Details";
    /// <summary>
    /// When true, rows past the target channel count are deactivated and left out of items; when
    /// false, every collected row stays in items.
    /// </summary>
    [SerializeField] private bool hideExtraDynamicRows = true;

    [Header("Cassette Info")]
    [SerializeField] private string cassetteModalRootName = "Modal Actions Cassette Gauge Inf";
    [SerializeField] private string cassetteInfoRootName = "Container Casette Gauge Info";
    [SerializeField] private string mobileCassetteModalRootName = "Mobile Drawer Modal Cassette Det";
    [SerializeField] private string mobileCassetteInfoRootName = "Container Mobile Cassette Detail";
    /// <summary>
    /// Exact object name of the text preferred as the cassette name label.
    /// </summary>
    [SerializeField] private string cassetteTextName = "Text Body Casset";
    /// <summary>
    /// Written before the best-by value, followed by a space; ConfigureMobileRuntimeDefaults
    /// replaces it with a shorter prefix.
    /// </summary>
    [SerializeField] private string cassetteBestByPrefix = "Cassette best by:";
    /// <summary>
    /// Shown as the best-by value whenever the first-use date cannot be parsed.
    /// </summary>
    [SerializeField] private string cassetteBestByUnknown = "--";
    [SerializeField] private string defaultCassetteName = "...";
    /// <summary>
    /// Controls the per-channel reads in a refresh, and whether channel names are required for
    /// cached data to count as sufficient.
    /// </summary>
    [SerializeField] private bool requestChannelDataOnRefresh = true;

    [Header("Gauge Colors (Percent Remaining)")]
    [SerializeField, Range(0, 100)] private int warningPercentThreshold = 20;
    [SerializeField, Range(0, 100)] private int criticalPercentThreshold = 5;
    [SerializeField] private Color healthyFillColor = new Color(0.2f, 0.78f, 0.35f, 1f);
    [SerializeField] private Color warningFillColor = new Color(0.95f, 0.72f, 0.13f, 1f);
    [SerializeField] private Color criticalFillColor = new Color(0.9f, 0.25f, 0.25f, 1f);

    [Header("Refresh Behavior")]
    [SerializeField] private float refreshCooldownSeconds = 30f;
    /// <summary>
    /// Seconds after the last device fetch at which opening the modal triggers a refetch; zero or
    /// less disables the periodic refetch.
    /// </summary>
    [SerializeField] private float deviceRefreshIntervalSeconds = 300f;
    [SerializeField] private float refreshInFlightTimeoutSeconds = 4f;
    [SerializeField] private bool blockAppWhileRefreshing = true;
    [SerializeField] private string loadingBlockerMessage = "Loading Data";
    /// <summary>
    /// Passed to the blocker and also used by Update as the watchdog that ends a refresh still in
    /// flight after this long.
    /// </summary>
    [SerializeField] private float loadingBlockerTimeoutSeconds = 45f;
    /// <summary>
    /// Only read in OnEnable and OnDisable, so changing it while enabled leaves the subscription
    /// unbalanced.
    /// </summary>
    [SerializeField] private bool markDirtyOnInitComplete = true;
    /// <summary>
    /// A positive value replaces both the device-reported and the default max burst count when
    /// computing percentages.
    /// </summary>
    [SerializeField] private int maxBurstCountOverride = -1;
    [SerializeField] private string defaultScentName = "...";
    [Header("Scent Icons")]
    [SerializeField] private bool useOdorCatalogIcons = true;

    /// <summary>
    /// The same token is passed to Show and Hide so this panel releases only its own blocker
    /// request.
    /// </summary>
    private const string LoadingBlockerToken = "cassette_refresh";
    /// <summary>
    /// Starts far in the past so the first non-forced TryRefresh passes the cooldown check.
    /// </summary>
    private float lastRefreshTime = -999f;
    /// <summary>
    /// -1 means no fetch baseline yet; OnModalOpened treats any value of zero or more as a
    /// baseline.
    /// </summary>
    private float lastDeviceFetchTime = -1f;
    private bool isDirty = true;
    /// <summary>
    /// Set by the cartridge-swap event and consumed by Update, which then starts a full refresh.
    /// </summary>
    private bool needsUIRefresh = false;
    /// <summary>
    /// Reset to -999 whenever no refresh is in flight; only meaningful while isRefreshInFlight is
    /// true.
    /// </summary>
    private float refreshInFlightStartTime = -999f;
    /// <summary>
    /// Serial seen at the last refresh start or serial response; HasSerialChangedFromLastKnown
    /// compares the live serial against it.
    /// </summary>
    private string lastCartridgeSerial = string.Empty;
    private bool isRefreshInFlight = false;
    /// <summary>
    /// Channel indexes that have answered in the current refresh; as sets, repeated answers for one
    /// channel count once, and each must reach 16 entries.
    /// </summary>
    private readonly HashSet<int> burstResponseChannels = new HashSet<int>();
    private readonly HashSet<int> scentNameResponseChannels = new HashSet<int>();
    private readonly HashSet<int> colorResponseChannels = new HashSet<int>();
    /// <summary>
    /// Reused list of the rows currently under the container, so EnsureDynamicRows does not
    /// allocate a new list each call.
    /// </summary>
    private readonly List<ScentGaugeStatusItem> dynamicRowsCache = new List<ScentGaugeStatusItem>();
    private CartridgeRefreshScope currentRefreshScope = CartridgeRefreshScope.Full;
    private bool currentRefreshRequestsDates = false;
    private bool currentRefreshRequestsScentNames = false;
    private bool currentRefreshRequestsColors = false;
    /// <summary>
    /// The expect flags are set once per refresh by ConfigureExpectedResponses, the got flags by
    /// HandleResponse; HasAllExpectedResponses compares the two.
    /// </summary>
    private bool expectCassetteNameResponse = false;
    private bool expectSerialResponse = false;
    private bool expectFillDateResponse = false;
    private bool expectFirstUseDateResponse = false;
    private bool expectBurstResponses = false;
    private bool expectScentNameResponses = false;
    private bool expectColorResponses = false;
    private bool gotCassetteNameResponse = false;
    private bool gotSerialResponse = false;
    private bool gotFillDateResponse = false;
    private bool gotFirstUseDateResponse = false;
    /// <summary>
    /// Max burst count last parsed from the device; -1 until a positive value arrives.
    /// </summary>
    private int runtimeMaxBurstCount = -1;
    private string lastResolvedCassetteName = string.Empty;
    /// <summary>
    /// Remembered so a name update in mobile layout can redraw the combined line without re-reading
    /// DeviceStatus.
    /// </summary>
    private string lastResolvedFirstUseDate = string.Empty;
    /// <summary>
    /// Found in OnEnable and cleared in OnDisable; while null, IsKnownCartridgeMissing reports
    /// false and no swap events arrive.
    /// </summary>
    private QuariraAppManager cachedAppManager = null;
    [Header("Dynamic Rows")]
    [SerializeField] private bool useDynamicRows = false;
    [SerializeField] private Transform dynamicRowsContainer;
    [SerializeField] private ScentGaugeStatusItem dynamicRowPrefab;
    [SerializeField] private TMP_Text cassetteNameText;
    [SerializeField] private TMP_Text cassetteBestByText;
    [SerializeField] private bool requestDeviceRgbColors = false;
    [SerializeField] private bool useDeviceReportedMaxBurst = false;
    [SerializeField] private bool refreshOnEnable = false;
    [SerializeField] private bool clearItemsWhenNoData = false;
    [SerializeField] private OdorCatalogDatabase odorCatalog;
    /// <summary>
    /// Keeps the missing-template warning to one log until a row is created again.
    /// </summary>
    private bool warnedMissingDynamicRowTemplate = false;
    /// <summary>
    /// Handle of the running dispatch coroutine, or null; stopped before any new dispatch so two
    /// request sequences never run together.
    /// </summary>
    private Coroutine refreshDispatchRoutine;
    public IReadOnlyList<ScentGaugeStatusItem> Items => items;

    /// <summary>
    /// Editor-time hook: re-collects rows and text fields only when autoWireOnValidate is set, but
    /// always tries to find the odor catalog.
    /// </summary>
    private void OnValidate()
    {
        if (autoWireOnValidate)
        {
            AutoWire();
            AutoWireCassetteTexts();
        }

        ResolveOdorCatalogReference();
    }

    /// <summary>
    /// A non-empty serialized items list is kept as is; AutoWire runs only when nothing was
    /// assigned.
    /// </summary>
    private void Awake()
    {
        ResolveOdorCatalogReference();
        if (useDynamicRows)
        {
            EnsureDynamicRows(ResolveTargetChannelCount());
        }
        if (items == null || items.Count == 0)
        {
            AutoWire();
        }
        AutoWireCassetteTexts();
    }

    /// <summary>
    /// The app manager is looked up before the optional refresh so IsKnownCartridgeMissing can see
    /// cartridge presence during it.
    /// </summary>
    private void OnEnable()
    {
        ResolveOdorCatalogReference();
        if (markDirtyOnInitComplete)
        {
            DeviceStatus.OnInitComplete += HandleInitComplete;
        }
        SELDEREX.MessageQueueManager.OnHandleResponse.AddListener(HandleResponse);
        SELDEREX.API.SELDEREXMessage.OnScentNameReceived.AddListener(HandleScentNameReceived);
        cachedAppManager = FindObjectOfType<QuariraAppManager>();
        if (cachedAppManager != null)
        {
            cachedAppManager.CartridgeRefreshEvent.AddListener(OnCartridgeSwapDetected);
        }
        if (refreshOnEnable)
        {
            TryRefresh(force: false);
        }
        if (useDynamicRows)
        {
            EnsureDynamicRows(ResolveTargetChannelCount());
            AutoWire();
        }
    }

    /// <summary>
    /// Ending the refresh here stops the request coroutine and hides the blocker, so a disabled
    /// panel never leaves the app blocked.
    /// </summary>
    private void OnDisable()
    {
        if (markDirtyOnInitComplete)
        {
            DeviceStatus.OnInitComplete -= HandleInitComplete;
        }
        SELDEREX.MessageQueueManager.OnHandleResponse.RemoveListener(HandleResponse);
        SELDEREX.API.SELDEREXMessage.OnScentNameReceived.RemoveListener(HandleScentNameReceived);
        if (cachedAppManager != null)
        {
            cachedAppManager.CartridgeRefreshEvent.RemoveListener(OnCartridgeSwapDetected);
            cachedAppManager = null;
        }
        CompleteRefreshRequest();
    }

    /// <summary>
    /// The in-flight checks run every frame even when no UI refresh is pending; unscaled time keeps
    /// the watchdog running while time scale is zero.
    /// </summary>
    private void Update()
    {
        if (isRefreshInFlight)
        {
            if (ConnectionManager.instance != null && !ConnectionManager.instance.isConnected)
            {
                Debug.LogWarning("[CassetteGaugePanelController] Connection dropped during refresh; clearing in-flight state.");
                CompleteRefreshRequest();
            }
            else if (Time.unscaledTime - refreshInFlightStartTime >= loadingBlockerTimeoutSeconds)
            {
                Debug.LogWarning($"[CassetteGaugePanelController] Refresh watchdog timeout ({loadingBlockerTimeoutSeconds:0.#}s); clearing in-flight state.");
                CompleteRefreshRequest();
            }
        }

        // A pending swap refresh waits until the panel is active, so a swap while hidden is
        // handled on the next enabled frame.
        if (!needsUIRefresh || !isActiveAndEnabled) return;
        needsUIRefresh = false;
        BeginRefreshCartridgeInfo(dynamicOnly: false);
    }

    /// <summary>
    /// A failed init leaves the panel dirty so the next non-forced TryRefresh ignores the cooldown;
    /// a successful one also sets the fetch baseline used by OnModalOpened.
    /// </summary>
    private void HandleInitComplete(bool success)
    {
        SeedCacheIdentityFromDeviceStatus();
        isDirty = !success;
        if (success)
        {
            lastDeviceFetchTime = Time.unscaledTime;
        }

        if (gameObject.activeInHierarchy)
        {
            TryRefresh(force: true);
        }
    }

    /// <summary>
    /// In dynamic mode the row list comes from EnsureDynamicRows; otherwise every
    /// ScentGaugeStatusItem under this object, inactive ones included, in hierarchy order.
    /// </summary>
    public void AutoWire()
    {
        if (useDynamicRows)
        {
            EnsureDynamicRows(ResolveTargetChannelCount());
            return;
        }

        items = new List<ScentGaugeStatusItem>(GetComponentsInChildren<ScentGaugeStatusItem>(true));
    }

    /// <summary>
    /// Fills only the text fields not already assigned; both found means nothing to do.
    /// </summary>
    private void AutoWireCassetteTexts()
    {
        if (cassetteNameText != null && cassetteBestByText != null)
        {
            return;
        }

        Transform cassetteRoot = FindCassetteRoot();
        if (cassetteRoot == null)
        {
            return;
        }
        bool isMobileModal = IsMobileCassetteDetailsContext(cassetteRoot);

        List<TMP_Text> allTexts = new List<TMP_Text>();
        TMP_Text[] texts = cassetteRoot.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            TMP_Text text = texts[i];
            if (text == null)
            {
                continue;
            }

            // A text is a name candidate if its name matches cassetteTextName exactly, or, outside
            // the mobile modal, contains "Text Mobile Head".
            if (string.Equals(text.name, cassetteTextName, System.StringComparison.Ordinal) ||
                (!isMobileModal && text.name.IndexOf("Text Mobile Head", System.StringComparison.OrdinalIgnoreCase) >= 0))
            {
                allTexts.Add(text);
            }

            // The best-by label goes to the first text whose name contains "Text Mobile Body" or
            // whose current text contains "best"; later matches do not replace it.
            if (cassetteBestByText == null)
            {
                bool mobileBodyMatch = text.name.IndexOf("Text Mobile Body", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool prefixMatch = !string.IsNullOrWhiteSpace(text.text) &&
                                   text.text.IndexOf("best", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (mobileBodyMatch || prefixMatch)
                {
                    cassetteBestByText = text;
                }
            }
        }

        // The name label takes the first candidate that is not the best-by label.
        if (cassetteNameText == null)
        {
            for (int i = 0; i < allTexts.Count; i++)
            {
                TMP_Text candidate = allTexts[i];
                if (candidate != cassetteBestByText)
                {
                    cassetteNameText = candidate;
                    break;
                }
            }
        }

        // Reached when the only candidates are the best-by label itself; that text then serves as
        // both labels.
        if (cassetteNameText == null && allTexts.Count > 0)
        {
            cassetteNameText = allTexts[0];
        }

        // With two or more candidates and no best-by match, the last candidate becomes the best-by
        // label.
        if (cassetteBestByText == null && allTexts.Count > 1)
        {
            cassetteBestByText = allTexts[allTexts.Count - 1];
        }
    }

    /// <summary>
    /// With no root passed, the root is searched again; a null root counts as desktop layout.
    /// </summary>
    private bool IsMobileCassetteDetailsContext(Transform root = null)
    {
        if (root == null)
        {
            root = FindCassetteRoot();
        }

        if (root == null)
        {
            return false;
        }

        return root.name == mobileCassetteModalRootName || root.name == mobileCassetteInfoRootName;
    }

    /// <summary>
    /// Climbs from this transform to the top: a modal root name returns at once, while the nearest
    /// info root is kept as a fallback, and the scene root is used when neither is found.
    /// </summary>
    private Transform FindCassetteRoot()
    {
        Transform current = transform;
        Transform firstRoot = null;

        while (current != null)
        {
            if (current.name == cassetteModalRootName ||
                current.name == mobileCassetteModalRootName)
            {
                return current;
            }

            if (firstRoot == null &&
                (current.name == cassetteInfoRootName ||
                 current.name == mobileCassetteInfoRootName))
            {
                firstRoot = current;
            }

            current = current.parent;
        }

        return firstRoot != null ? firstRoot : transform.root;
    }

    public void MarkDirty()
    {
        isDirty = true;
    }

    /// <summary>
    /// Decides between a cached redraw, a channel-only refetch and a full refresh each time the
    /// modal opens.
    /// </summary>
    public void OnModalOpened()
    {
        if (useDynamicRows)
        {
            EnsureDynamicRows(ResolveTargetChannelCount());
            AutoWire();
        }

        if (DeviceStatus.instance == null)
        {
            return;
        }
        SeedCacheIdentityFromDeviceStatus();
        // With the cartridge known to be out, any refresh is ended and the panel is redrawn with
        // defaults instead of sending requests.
        if (IsKnownCartridgeMissing())
        {
            needsUIRefresh = false;
            CompleteRefreshRequest();
            TryRefresh(force: true);
            isDirty = false;
            return;
        }

        // Consuming the flag clears it in the app manager, so a pending swap triggers one full
        // refresh only.
        bool pendingCartridgeChanged = cachedAppManager != null && cachedAppManager.ConsumePendingCartridgeRefresh();
        bool hasCachedData = HasSufficientCachedDataForModal();
        bool serialChangedFromLastKnown = HasSerialChangedFromLastKnown();
        bool hasDeviceFetchBaseline = lastDeviceFetchTime >= 0f;
        if (!hasDeviceFetchBaseline &&
            hasCachedData &&
            DeviceStatus.instance.initDataLoaded)
        {
            // Cache already loaded the full pack for this cartridge, so seed the fetch
            // baseline instead of forcing an immediate redundant reload on first open.
            lastDeviceFetchTime = Time.unscaledTime;
            hasDeviceFetchBaseline = true;
        }
        // Example: interval 300 s, baseline at 100 s, modal opened at 450 s gives 350 ≥ 300, so a
        // refetch is due.
        bool deviceRefreshDue = deviceRefreshIntervalSeconds > 0f &&
                                hasDeviceFetchBaseline &&
                                (Time.unscaledTime - lastDeviceFetchTime) >= deviceRefreshIntervalSeconds;

        // Full refresh is needed after a swap, when a swap refresh is still waiting, or when the
        // cache lacks serial, name, first-use date or channel names.
        bool shouldFullRefresh = pendingCartridgeChanged || needsUIRefresh || !hasCachedData;
        // Nothing changed and no refetch is due, so the panel is only redrawn from the cached
        // DeviceStatus data.
        if (!shouldFullRefresh && !serialChangedFromLastKnown && !deviceRefreshDue)
        {
            TryRefresh(force: true);
            isDirty = false;
            return;
        }

        // Channel-only refetch happens only when the sole reason is the elapsed interval; a serial
        // change or swap always forces a full refresh.
        bool dynamicOnly = hasCachedData && deviceRefreshDue &&
                           !pendingCartridgeChanged && !serialChangedFromLastKnown && !needsUIRefresh;
        BeginRefreshCartridgeInfo(dynamicOnly);
    }

    /// <summary>
    /// Switches this panel to mobile behaviour at runtime and rebuilds rows and text bindings so
    /// the new settings take effect at once.
    /// </summary>
    public void ConfigureMobileRuntimeDefaults()
    {
        useDynamicRows = true;
        hideExtraDynamicRows = true;
        blockAppWhileRefreshing = true;
        clearItemsWhenNoData = true;
        cassetteBestByPrefix = "Best by:";
        useDeviceReportedMaxBurst = false;
        EnsureDynamicRows(ResolveTargetChannelCount());
        AutoWire();
        AutoWireCassetteTexts();
    }

    /// <summary>
    /// Uses the current channel data size when there is any, otherwise 16 rows.
    /// </summary>
    private int ResolveTargetChannelCount()
    {
        if (DeviceStatus.instance != null && DeviceStatus.instance.channelData != null && DeviceStatus.instance.channelData.Count > 0)
        {
            return DeviceStatus.instance.channelData.Count;
        }
        return 16;
    }

    /// <summary>
    /// Grows the row set to targetCount by cloning, optionally hides extras, then rebuilds items
    /// from the rows in container order; does nothing outside dynamic mode.
    /// </summary>
    private void EnsureDynamicRows(int targetCount)
    {
        if (!useDynamicRows)
        {
            return;
        }

        ResolveDynamicRowsContainer();
        if (dynamicRowsContainer == null)
        {
            return;
        }

        // A negative count is treated as zero, which with hiding enabled hides every row.
        targetCount = Mathf.Max(0, targetCount);
        CollectDynamicRows(dynamicRowsCache);

        // The assigned prefab is preferred; otherwise the first existing row is cloned, so the
        // container needs at least one row or a prefab to grow.
        ScentGaugeStatusItem template = dynamicRowPrefab;
        if (template == null && dynamicRowsCache.Count > 0)
        {
            template = dynamicRowsCache[0];
        }

        while (dynamicRowsCache.Count < targetCount)
        {
            ScentGaugeStatusItem newRow = null;
            if (dynamicRowPrefab != null)
            {
                newRow = Instantiate(dynamicRowPrefab, dynamicRowsContainer);
            }
            else if (template != null)
            {
                newRow = Instantiate(template, dynamicRowsContainer);
            }

            if (newRow == null)
            {
                if (!warnedMissingDynamicRowTemplate)
                {
                    warnedMissingDynamicRowTemplate = true;
                    Debug.LogWarning("[CassetteGaugePanelController] Missing dynamic row template/prefab under '" + dynamicRowsContainer.name + "'.");
                }
                // Without any template the loop stops, leaving fewer rows than targetCount.
                break;
            }

            // Clones are renamed to dynamicRowName so CollectDynamicRows finds them on the next
            // call.
            newRow.name = string.IsNullOrWhiteSpace(dynamicRowName) ? newRow.name : dynamicRowName;
            newRow.transform.SetAsLastSibling();
            // Bindings are resolved right after cloning so the new row can be written to before
            // its own setup runs.
            newRow.ResolveBindings();
            dynamicRowsCache.Add(newRow);
            warnedMissingDynamicRowTemplate = false;
        }

        if (hideExtraDynamicRows)
        {
            for (int i = 0; i < dynamicRowsCache.Count; i++)
            {
                bool showRow = i < targetCount;
                ScentGaugeStatusItem row = dynamicRowsCache[i];
                if (row != null && row.gameObject.activeSelf != showRow)
                {
                    row.gameObject.SetActive(showRow);
                }
            }
        }

        // The list is cleared in place, so anyone holding the Items reference sees the new rows.
        if (items == null)
        {
            items = new List<ScentGaugeStatusItem>();
        }
        else
        {
            items.Clear();
        }

        // Example: 20 rows and targetCount 16 gives 16 items with hiding on and 20 with it off.
        int renderCount = hideExtraDynamicRows ? Mathf.Min(targetCount, dynamicRowsCache.Count) : dynamicRowsCache.Count;
        for (int i = 0; i < renderCount; i++)
        {
            ScentGaugeStatusItem row = dynamicRowsCache[i];
            if (row == null)
            {
                continue;
            }
            row.ResolveBindings();
            items.Add(row);
        }
    }

    /// <summary>
    /// An assigned container is kept; otherwise it is found by name once and stored for later
    /// calls.
    /// </summary>
    private void ResolveDynamicRowsContainer()
    {
        if (dynamicRowsContainer != null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(dynamicRowsContainerName))
        {
            dynamicRowsContainer = FindDeepExact(transform, dynamicRowsContainerName);
        }

        if (dynamicRowsContainer == null)
        {
            dynamicRowsContainer = transform;
        }
    }

    /// <summary>
    /// Each matching child gets a ScentGaugeStatusItem added if it lacks one, so plain objects
    /// named as rows become gauges.
    /// </summary>
    private void CollectDynamicRows(List<ScentGaugeStatusItem> output)
    {
        output.Clear();
        if (dynamicRowsContainer == null)
        {
            return;
        }

        for (int i = 0; i < dynamicRowsContainer.childCount; i++)
        {
            Transform child = dynamicRowsContainer.GetChild(i);
            if (!string.IsNullOrWhiteSpace(dynamicRowName) &&
                !string.Equals(child.name, dynamicRowName, System.StringComparison.Ordinal))
            {
                continue;
            }

            ScentGaugeStatusItem gauge = child.GetComponent<ScentGaugeStatusItem>();
            if (gauge == null)
            {
                gauge = child.gameObject.AddComponent<ScentGaugeStatusItem>();
            }

            gauge.ResolveBindings();
            output.Add(gauge);
        }
    }

    /// <summary>
    /// Starts a request round: sets scope and which reads to send, resets and sets the expected
    /// responses, marks the refresh in flight and starts the dispatch coroutine.
    /// </summary>
    private void BeginRefreshCartridgeInfo(bool dynamicOnly)
    {
        if (DeviceStatus.instance == null)
        {
            return;
        }
        if (IsKnownCartridgeMissing())
        {
            needsUIRefresh = false;
            CompleteRefreshRequest();
            TryRefresh(force: true);
            return;
        }

        currentRefreshScope = dynamicOnly ? CartridgeRefreshScope.DynamicOnly : CartridgeRefreshScope.Full;
        // Dates are read only in a full refresh and only when the cache has no date data for the
        // current serial.
        currentRefreshRequestsDates = currentRefreshScope == CartridgeRefreshScope.Full && !HasCachedDatesForCurrentCartridge();
        // Scent names are read only in a full refresh when the cache has no complete 16-channel
        // layout for the current pack name.
        currentRefreshRequestsScentNames = requestChannelDataOnRefresh &&
                                          currentRefreshScope == CartridgeRefreshScope.Full &&
                                          !HasKnownCurrentLayout();
        // Colours are read only together with scent names, and only when device colours are
        // requested.
        currentRefreshRequestsColors = currentRefreshRequestsScentNames && requestDeviceRgbColors;
        // Tracking must be reset before the new expectations are set; the reverse order would
        // clear the expectations just written.
        ResetRefreshTracking();
        ConfigureExpectedResponses();
        isRefreshInFlight = true;
        refreshInFlightStartTime = Time.unscaledTime;
        // Counts as the new fetch baseline as soon as the requests start, before any response
        // arrives.
        lastDeviceFetchTime = Time.unscaledTime;
        needsUIRefresh = false;
        ShowLoadingBlocker();
        StartRefreshDispatchRoutine();
        // Stored at the start, so a later serial response can still overwrite it.
        lastCartridgeSerial = DeviceStatus.instance.cartridgeSerial;
    }

    /// <summary>
    /// Restarts request sending with whatever scope and expectations are already set; it does not
    /// mark a refresh in flight.
    /// </summary>
    public void RefreshCartridgeInfo()
    {
        StartRefreshDispatchRoutine();
    }

    /// <summary>
    /// Any running dispatch is stopped first; an inactive panel cannot start coroutines, so nothing
    /// is sent.
    /// </summary>
    private void StartRefreshDispatchRoutine()
    {
        StopRefreshDispatchRoutine();
        if (!isActiveAndEnabled)
        {
            return;
        }
        refreshDispatchRoutine = StartCoroutine(DispatchRefreshCartridgeInfoRoutine());
    }

    private void StopRefreshDispatchRoutine()
    {
        if (refreshDispatchRoutine == null)
        {
            return;
        }
        StopCoroutine(refreshDispatchRoutine);
        refreshDispatchRoutine = null;
    }

    private System.Collections.IEnumerator DispatchRefreshCartridgeInfoRoutine()
    {
        yield return RefreshCartridgeInfoRoutine();
        // Clears the handle after the requests are sent so a later stop does not target a finished
        // coroutine.
        refreshDispatchRoutine = null;
    }

    private System.Collections.IEnumerator RefreshCartridgeInfoRoutine()
    {
        // When requests cannot be sent, a refresh already in flight is ended right away instead of
        // waiting for the watchdog.
        if (!CanRequestCartridgeInfo())
        {
            if (isRefreshInFlight)
            {
                // Cleared before CompleteRefreshRequest so it does not try to stop the coroutine
                // that is running this code.
                refreshDispatchRoutine = null;
                CompleteRefreshRequest();
            }
            yield break;
        }

        // Serial is read before name, then fill date and first-use date, each followed by the 40
        // ms spacing.
        if (currentRefreshScope == CartridgeRefreshScope.Full)
        {
            DeviceStatus.instance.GetCartridgeSerial();
            yield return WaitForRequestSpacing();

            DeviceStatus.instance.GetCartridgeName();
            yield return WaitForRequestSpacing();

            if (currentRefreshRequestsDates)
            {
                DeviceStatus.instance.GetCartridgeFillDate();
                yield return WaitForRequestSpacing();

                DeviceStatus.instance.GetCartridgeFirstUseDate();
                yield return WaitForRequestSpacing();
            }
        }

        if (requestChannelDataOnRefresh)
        {
            yield return RequestScentUsageDataRoutine(
                currentRefreshRequestsScentNames,
                currentRefreshRequestsColors);
        }
    }

    /// <summary>
    /// For each of the 16 channels sends a burst-count read, then optionally a max-burst,
    /// scent-name and colour read, waiting 40 ms after each.
    /// </summary>
    private System.Collections.IEnumerator RequestScentUsageDataRoutine(
        bool includeScentNames,
        bool includeColors)
    {
        for (int i = 0; i < 16; i++)
        {
            // Checked per channel so a disconnect or cartridge removal stops the loop part way.
            if (!CanRequestCartridgeInfo())
            {
                yield break;
            }

            DeviceStatus.instance.GetBurstCount(i);
            yield return WaitForRequestSpacing();

            if (useDeviceReportedMaxBurst)
            {
                DeviceStatus.instance.GetSMaxT(i);
                yield return WaitForRequestSpacing();
            }

            // Scent names are requested by a raw message; the loop skips that read for the channel
            // if the connection has dropped.
            if (includeScentNames &&
                ConnectionManager.instance != null &&
                ConnectionManager.instance.isConnected)
            {
                ConnectionManager.instance.SendData(MessageTypes.READ_SCENT_NAME, i);
                yield return WaitForRequestSpacing();
            }

            if (includeColors)
            {
                DeviceStatus.instance.GetChannelColor(i);
                yield return WaitForRequestSpacing();
            }
        }
    }

    /// <summary>
    /// Example: clean panel, cooldown 30 s, last redraw 10 s ago, force false gives false without
    /// redrawing; a failed redraw sets isDirty so the next call ignores the cooldown.
    /// </summary>
    public bool TryRefresh(bool force)
    {
        if (!force && !isDirty && Time.unscaledTime - lastRefreshTime < refreshCooldownSeconds)
        {
            return false;
        }

        bool refreshed = RefreshFromDeviceStatus();
        if (refreshed)
        {
            lastRefreshTime = Time.unscaledTime;
            isDirty = false;
            return refreshed;
        }
        else
        {
            isDirty = true;
        }
        return refreshed;
    }

    /// <summary>
    /// Returns true when rows were drawn from device data or set to defaults for a missing
    /// cartridge; false when there are no rows or no channel data.
    /// </summary>
    private bool RefreshFromDeviceStatus()
    {
        if (useDynamicRows)
        {
            EnsureDynamicRows(ResolveTargetChannelCount());
            AutoWire();
        }

        if (items == null || items.Count == 0)
        {
            return false;
        }

        // A removed cartridge clears name and best-by and resets every row, without using the
        // fallback date.
        if (IsKnownCartridgeMissing())
        {
            UpdateCassetteNameText(string.Empty);
            lastResolvedFirstUseDate = string.Empty;
            RenderCassetteBestByText(string.Empty, allowMissingFirstUseFallback: false);

            for (int i = 0; i < items.Count; i++)
            {
                ApplyDefault(items[i]);
            }

            return true;
        }

        UpdateCassetteNameFromDeviceStatus();
        UpdateBestByFromDeviceStatus();

        // Name and best-by texts have already been updated when this returns false for missing
        // channel data.
        if (DeviceStatus.instance == null ||
            DeviceStatus.instance.channelData == null ||
            DeviceStatus.instance.channelData.Count == 0)
        {
            if (clearItemsWhenNoData)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    ApplyDefault(items[i]);
                }
            }
            return false;
        }

        // Sized to the actual channel count, so extra rows are hidden when the device reports
        // fewer than 16 channels.
        if (useDynamicRows)
        {
            EnsureDynamicRows(DeviceStatus.instance.channelData.Count);
            AutoWire();
        }

        // A divisor below 1 is replaced by 1 so the percent formula never divides by zero.
        int maxBurstCount = ResolveMaxBurstCount();
        if (maxBurstCount <= 0)
        {
            maxBurstCount = 1;
        }

        List<TubeData> channelData = DeviceStatus.instance.channelData;
        int renderCount = Mathf.Min(items.Count, channelData.Count);
        for (int i = 0; i < renderCount; i++)
        {
            ScentGaugeStatusItem item = items[i];
            TubeData tube = channelData[i];

            string scentName = string.IsNullOrWhiteSpace(tube.name) ? defaultScentName : tube.name;
            // Example: 8000 bursts of 40000 gives round((1 − 0.2) × 100) = 80; bursts above the
            // maximum give a negative percent and the critical colour.
            int percent = Mathf.RoundToInt((1f - ((float)tube.burstCount / maxBurstCount)) * 100f);
            Color fillColor = GetGaugeColorForPercent(percent);

            Sprite scentIcon = ResolveScentIcon(scentName);
            item.SetScentName(scentName);
            item.SetGraphic(scentIcon);
            item.SetPercent(percent);
            item.SetFillColor(fillColor);
            // The empty-state marker shows once nothing remains, including negative percents.
            item.SetEmptyStateVisible(percent <= 0);
        }

        // Rows beyond the channel data are reset only when clearItemsWhenNoData is set; otherwise
        // they keep earlier values.
        if (clearItemsWhenNoData && items.Count > renderCount)
        {
            for (int i = renderCount; i < items.Count; i++)
            {
                ApplyDefault(items[i]);
            }
        }

        return true;
    }

    /// <summary>
    /// Reads the message type from byte 1, the data length from byte 2 and the data from byte 4;
    /// channel responses carry the channel index at byte 4.
    /// </summary>
    private void HandleResponse(byte[] packet)
    {
        if (packet == null || packet.Length < 4)
        {
            return;
        }

        MessageTypes messageType = (MessageTypes)packet[1];
        int dataLength = packet[2];

        // Packets too short to hold a channel index still try completion but add no channel.
        if (messageType == MessageTypes.CHANNEL_USE)
        {
            if (packet.Length > 4)
            {
                burstResponseChannels.Add(packet[4]);
            }
            TryCompleteRefreshRequest();
        }
        else if (messageType == MessageTypes.IDENTIFY_MAX_BURST_CNT)
        {
            // A new positive maximum redraws all gauges at once, since every percent depends on
            // it.
            if (useDeviceReportedMaxBurst)
            {
                int parsedMax = ParseMaxBurstCountFromResponse(packet, dataLength);
                if (parsedMax > 0 && runtimeMaxBurstCount != parsedMax)
                {
                    runtimeMaxBurstCount = parsedMax;
                    MarkDirty();
                    if (gameObject.activeInHierarchy)
                    {
                        TryRefresh(force: true);
                    }
                }
            }
        }
        else if (messageType == MessageTypes.READ_SCENT_NAME)
        {
            if (packet.Length > 4)
            {
                scentNameResponseChannels.Add(packet[4]);
            }
            TryCompleteRefreshRequest();
        }
        else if (messageType == MessageTypes.CHANNEL_COLOR)
        {
            if (packet.Length > 4)
            {
                colorResponseChannels.Add(packet[4]);
            }
            TryCompleteRefreshRequest();
        }
        else if (messageType == MessageTypes.READ_CARTRIDGE_NAME)
        {
            UpdateCassetteNameFromResponse(packet, dataLength);
            gotCassetteNameResponse = true;
            TryCompleteRefreshRequest();
        }
        else if (messageType == MessageTypes.READ_CARTRIDGE_SERIAL)
        {
            UpdateSerialFromResponse(packet, dataLength);
            gotSerialResponse = true;
            TryCompleteRefreshRequest();
        }
        else if (messageType == MessageTypes.READ_CARTRIDGE_FILLDATE)
        {
            gotFillDateResponse = true;
            TryCompleteRefreshRequest();
        }
        else if (messageType == MessageTypes.READ_CARTRIDGE_FIRSTUSEDATE)
        {
            // The first-use date changes the best-by text, so the panel is redrawn before the
            // completion check.
            UpdateBestByFromResponse(packet, dataLength);
            gotFirstUseDateResponse = true;
            TryRefresh(force: true);
            TryCompleteRefreshRequest();
        }
    }

    /// <summary>
    /// Only sets flags; Update starts the full refresh on the next frame the panel is active.
    /// </summary>
    private void OnCartridgeSwapDetected()
    {
        isDirty = true;
        needsUIRefresh = true;
    }

    private bool IsRefreshInFlight()
    {
        return isRefreshInFlight;
    }

    /// <summary>
    /// Stops the dispatch, clears the in-flight state, hides the blocker, flushes the cartridge
    /// cache and clears tracking; called on success, timeout, disconnect and disable.
    /// </summary>
    private void CompleteRefreshRequest()
    {
        StopRefreshDispatchRoutine();
        isRefreshInFlight = false;
        refreshInFlightStartTime = -999f;
        HideLoadingBlocker();
        CartridgeDataCache.Flush();
        ResetRefreshTracking();
    }

    private void ShowLoadingBlocker()
    {
        if (!blockAppWhileRefreshing)
        {
            return;
        }
        // The timeout passed here is the same value Update uses as its watchdog.
        AppLoadingBlocker.Show(LoadingBlockerToken, loadingBlockerMessage, loadingBlockerTimeoutSeconds);
    }

    private void HideLoadingBlocker()
    {
        if (!blockAppWhileRefreshing)
        {
            return;
        }
        AppLoadingBlocker.Hide(LoadingBlockerToken);
    }

    private void UpdateCassetteNameFromResponse(byte[] packet, int dataLength)
    {
        if (packet == null || packet.Length < 4)
        {
            return;
        }

        // Decodes dataLength bytes from index 4 as UTF-8 and trims trailing NUL characters; the
        // packet must hold 4 + dataLength bytes.
        string value = Encoding.UTF8.GetString(packet, 4, dataLength).TrimEnd('\0');
        UpdateCassetteNameText(value);
    }

    private void UpdateSerialFromResponse(byte[] packet, int dataLength)
    {
        if (packet == null || packet.Length < 4)
        {
            return;
        }

        string identify = Encoding.UTF8.GetString(packet, 4, dataLength).TrimEnd('\0');
        // An empty serial keeps the previous value.
        if (!string.IsNullOrWhiteSpace(identify))
        {
            lastCartridgeSerial = identify;
        }
    }

    /// <summary>
    /// Called with a decoded scent name: stores it into the channel list, grows the list if needed,
    /// redraws and counts the channel toward completion.
    /// </summary>
    private void HandleScentNameReceived(string scentName, int channelIndex)
    {
        if (DeviceStatus.instance == null) return;

        EnsureChannelDataSize(channelIndex);

        TubeData tube = DeviceStatus.instance.channelData[channelIndex];
        tube.name = scentName;
        // The tube is read, changed and stored back so the change lands in the list even when
        // TubeData is a value type.
        DeviceStatus.instance.channelData[channelIndex] = tube;

        // Both this handler and the raw READ_SCENT_NAME packet add the channel; the set counts
        // each channel once.
        scentNameResponseChannels.Add(channelIndex);

        MarkDirty();
        if (gameObject.activeInHierarchy)
        {
            TryRefresh(force: true);
        }

        TryCompleteRefreshRequest();
    }

    /// <summary>
    /// Example: an empty list and index 5 add six default entries so indexes 0 to 5 exist.
    /// </summary>
    private void EnsureChannelDataSize(int index)
    {
        if (DeviceStatus.instance == null) return;

        if (DeviceStatus.instance.channelData == null)
        {
            DeviceStatus.instance.channelData = new List<TubeData>();
        }
        while (DeviceStatus.instance.channelData.Count <= index)
        {
            DeviceStatus.instance.channelData.Add(new TubeData());
        }
    }

    private void UpdateBestByFromResponse(byte[] packet, int dataLength)
    {
        if (packet == null || packet.Length < 4)
        {
            return;
        }

        string firstUseDate = Encoding.UTF8.GetString(packet, 4, dataLength).TrimEnd('\0');
        UpdateBestByFromFirstUseDate(firstUseDate);
    }

    private void UpdateCassetteNameFromDeviceStatus()
    {
        if (DeviceStatus.instance == null)
        {
            return;
        }

        UpdateCassetteNameText(DeviceStatus.instance.scentPackName);
    }

    private void UpdateBestByFromDeviceStatus()
    {
        if (DeviceStatus.instance == null)
        {
            return;
        }

        // The remembered date is set before rendering so a later name update in mobile layout
        // reuses it.
        lastResolvedFirstUseDate = DeviceStatus.instance.cartridgeFirstUseDate;
        RenderCassetteBestByText(DeviceStatus.instance.cartridgeFirstUseDate, allowMissingFirstUseFallback: ShouldAllowMissingFirstUseFallback());
    }

    /// <summary>
    /// In mobile layout the name appears inside the best-by line, so that line is redrawn instead
    /// of writing a separate name label.
    /// </summary>
    private void UpdateCassetteNameText(string name)
    {
        string displayName = ResolveCassetteDisplayName(name);
        lastResolvedCassetteName = displayName;

        bool isMobileDetailsContext = IsMobileCassetteDetailsContext();

        if (isMobileDetailsContext)
        {
            RenderCassetteBestByText(lastResolvedFirstUseDate, false);
            return;
        }

        if (cassetteNameText == null)
        {
            return;
        }

        cassetteNameText.text = displayName;
    }

    private void UpdateBestByFromFirstUseDate(string firstUseDate)
    {
        lastResolvedFirstUseDate = firstUseDate;
        RenderCassetteBestByText(firstUseDate, allowMissingFirstUseFallback: ShouldAllowMissingFirstUseFallback());
    }

    /// <summary>
    /// With no date, the fallback, when allowed, records the date on the device and uses today's
    /// short date.
    /// </summary>
    private void RenderCassetteBestByText(string firstUseDate, bool allowMissingFirstUseFallback)
    {
        if (cassetteBestByText == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(firstUseDate))
        {
            if (allowMissingFirstUseFallback)
            {
                if (DeviceStatus.instance != null)
                {
                    DeviceStatus.instance.SetCartridgeFirstUseDate();
                }
                firstUseDate = System.DateTime.Today.ToString("d");
            }
        }

        // Stores the date after any fallback, so later redraws reuse today's date instead of
        // triggering the fallback again.
        lastResolvedFirstUseDate = firstUseDate;
        string bestByValue = cassetteBestByUnknown;
        // Parsed with current culture; the best-by is three calendar months later, AddMonths
        // clamping the day to the end of a shorter month, shown as month/year in mobile layout or
        // short date otherwise.
        if (System.DateTime.TryParse(firstUseDate, out System.DateTime firstUse))
        {
            System.DateTime bestBy = firstUse.AddMonths(3);
            bool mobileDetailsContext = IsMobileCassetteDetailsContext();
            bestByValue = mobileDetailsContext
                ? bestBy.ToString("MM/yyyy")
                : bestBy.ToString("d");
        }

        bool isMobileDetailsContext = IsMobileCassetteDetailsContext();
        if (isMobileDetailsContext)
        {
            // Mobile layout joins the cassette name, a bullet, the prefix and the value into one
            // line.
            cassetteBestByText.text = ResolveCurrentCassetteDisplayName() + " • " + cassetteBestByPrefix + " " + bestByValue;
        }
        else
        {
            cassetteBestByText.text = cassetteBestByPrefix + " " + bestByValue;
        }
    }

    /// <summary>
    /// Blank names give the default name; one specific pack name, compared without case, is
    /// shortened, and any other name is only trimmed.
    /// </summary>
    private string ResolveCassetteDisplayName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return defaultCassetteName;
        }

        string trimmedName = name.Trim();
        if (string.Equals(trimmedName, "SELDEREX common scents", System.StringComparison.OrdinalIgnoreCase))
        {
            return "Common Scents";
        }

        return trimmedName;
    }

    /// <summary>
    /// Prefers the last resolved name, then the live pack name, then the default.
    /// </summary>
    private string ResolveCurrentCassetteDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(lastResolvedCassetteName))
        {
            return lastResolvedCassetteName;
        }

        if (DeviceStatus.instance != null && !string.IsNullOrWhiteSpace(DeviceStatus.instance.scentPackName))
        {
            return ResolveCassetteDisplayName(DeviceStatus.instance.scentPackName);
        }

        return defaultCassetteName;
    }

    /// <summary>
    /// The fallback is allowed only while a cartridge is not known to be missing and DeviceStatus
    /// already has a serial.
    /// </summary>
    private bool ShouldAllowMissingFirstUseFallback()
    {
        return !IsKnownCartridgeMissing() &&
               DeviceStatus.instance != null &&
               !string.IsNullOrWhiteSpace(DeviceStatus.instance.cartridgeSerial);
    }

    /// <summary>
    /// Resets a row to the default name, no icon, zero percent, healthy colour and no empty-state
    /// marker.
    /// </summary>
    private void ApplyDefault(ScentGaugeStatusItem item)
    {
        if (item == null)
        {
            return;
        }

        item.SetScentName(defaultScentName);
        item.SetGraphic(null);
        item.SetPercent(0);
        item.SetFillColor(healthyFillColor);
        item.SetEmptyStateVisible(false);
    }

    /// <summary>
    /// Searches inactive objects too, and only when no catalog is assigned.
    /// </summary>
    private void ResolveOdorCatalogReference()
    {
        if (odorCatalog != null)
        {
            return;
        }

        odorCatalog = FindObjectOfType<OdorCatalogDatabase>(true);
    }

    /// <summary>
    /// Tries the exact name, then underscores as spaces, then a key match against every catalog
    /// entry; example "Green_Apple" tries "Green_Apple", "Green Apple", then "greenapple".
    /// </summary>
    private Sprite ResolveScentIcon(string scentName)
    {
        if (!useOdorCatalogIcons || string.IsNullOrWhiteSpace(scentName))
        {
            return null;
        }

        ResolveOdorCatalogReference();
        if (odorCatalog == null)
        {
            return null;
        }

        if (odorCatalog.TryGetImageAsset(scentName, out Sprite iconSprite) && iconSprite != null)
        {
            return iconSprite;
        }

        string spacedName = scentName.Replace('_', ' ').Trim();
        if (!string.Equals(spacedName, scentName, System.StringComparison.Ordinal) &&
            odorCatalog.TryGetImageAsset(spacedName, out iconSprite) &&
            iconSprite != null)
        {
            return iconSprite;
        }

        string normalizedLookup = NormalizeScentLookupKey(scentName);
        if (string.IsNullOrEmpty(normalizedLookup))
        {
            return null;
        }

        IReadOnlyList<OdorCatalogDatabase.OdorCatalogEntry> entries = odorCatalog.Entries;
        if (entries == null)
        {
            return null;
        }

        for (int i = 0; i < entries.Count; i++)
        {
            OdorCatalogDatabase.OdorCatalogEntry entry = entries[i];
            if (entry == null)
            {
                continue;
            }
            if (entry.ImageAsset == null)
            {
                continue;
            }
            // Entries are normalized the same way as the lookup, so case, spacing and punctuation
            // differences still match.
            if (NormalizeScentLookupKey(entry.OdorKey) != normalizedLookup)
            {
                continue;
            }
            return entry.ImageAsset;
        }

        return null;
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased; example "Sea-Salt 2" becomes "seasalt2", and a
    /// blank string gives an empty key.
    /// </summary>
    private static string NormalizeScentLookupKey(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var sb = new System.Text.StringBuilder(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            char ch = raw[i];
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Example with warning 20 and critical 5: 3 is critical, 15 is warning, 50 is healthy;
    /// critical above warning is clamped down to warning.
    /// </summary>
    private Color GetGaugeColorForPercent(int percentRemaining)
    {
        int clampedPercent = Mathf.Clamp(percentRemaining, 0, 100);
        int warning = Mathf.Clamp(warningPercentThreshold, 0, 100);
        int critical = Mathf.Clamp(criticalPercentThreshold, 0, warning);

        if (clampedPercent <= critical)
        {
            return criticalFillColor;
        }
        if (clampedPercent <= warning)
        {
            return warningFillColor;
        }
        return healthyFillColor;
    }

    /// <summary>
    /// A positive override wins, then a positive device value when enabled, otherwise 40000.
    /// </summary>
    private int ResolveMaxBurstCount()
    {
        if (maxBurstCountOverride > 0)
        {
            return maxBurstCountOverride;
        }

        if (useDeviceReportedMaxBurst && runtimeMaxBurstCount > 0)
        {
            return runtimeMaxBurstCount;
        }

        return Mathf.RoundToInt(40000f);
    }

    /// <summary>
    /// Reads the data bytes big-endian into an int, skipping a leading 0xFF byte; example data 0x01
    /// 0x2C gives 300, and zero or negative results return -1.
    /// </summary>
    private static int ParseMaxBurstCountFromResponse(byte[] packet, int dataLength)
    {
        if (packet == null || dataLength <= 0 || packet.Length < 4 + dataLength)
        {
            return -1;
        }

        int dataStart = 4;
        int bytesToRead = dataLength;

        // Skip the leading sign byte when present.
        if (bytesToRead > 1 && packet[dataStart] == 0xFF)
        {
            dataStart += 1;
            bytesToRead -= 1;
        }

        if (bytesToRead <= 0)
        {
            return -1;
        }

        int parsed = 0;
        for (int i = 0; i < bytesToRead; i++)
        {
            // With more than four bytes, the earliest bytes shift out of the 32-bit int.
            parsed = (parsed << 8) | packet[dataStart + i];
        }

        return parsed > 0 ? parsed : -1;
    }

    /// <summary>
    /// Name and serial are expected only in full scope; dates, names and colours follow what this
    /// refresh requested, and burst counts whenever channel data is requested.
    /// </summary>
    private void ConfigureExpectedResponses()
    {
        expectCassetteNameResponse = currentRefreshScope == CartridgeRefreshScope.Full;
        expectSerialResponse = currentRefreshScope == CartridgeRefreshScope.Full;
        expectFillDateResponse = currentRefreshRequestsDates;
        expectFirstUseDateResponse = currentRefreshRequestsDates;
        expectBurstResponses = requestChannelDataOnRefresh;
        expectScentNameResponses = currentRefreshRequestsScentNames;
        expectColorResponses = currentRefreshRequestsColors;
    }

    private void ResetRefreshTracking()
    {
        expectCassetteNameResponse = false;
        expectSerialResponse = false;
        expectFillDateResponse = false;
        expectFirstUseDateResponse = false;
        expectBurstResponses = false;
        expectScentNameResponses = false;
        expectColorResponses = false;
        gotCassetteNameResponse = false;
        gotSerialResponse = false;
        gotFillDateResponse = false;
        gotFirstUseDateResponse = false;
        burstResponseChannels.Clear();
        scentNameResponseChannels.Clear();
        colorResponseChannels.Clear();
    }

    /// <summary>
    /// Ignored unless a refresh is in flight, so late responses after completion do not trigger
    /// another redraw or cache flush.
    /// </summary>
    private void TryCompleteRefreshRequest()
    {
        if (!isRefreshInFlight)
        {
            return;
        }

        if (!HasAllExpectedResponses())
        {
            return;
        }

        TryRefresh(force: true);
        CompleteRefreshRequest();
    }

    /// <summary>
    /// Channel groups need all 16 distinct channel indexes; any missing answer keeps the refresh
    /// open until the watchdog ends it.
    /// </summary>
    private bool HasAllExpectedResponses()
    {
        if (expectCassetteNameResponse && !gotCassetteNameResponse)
        {
            return false;
        }
        if (expectSerialResponse && !gotSerialResponse)
        {
            return false;
        }
        if (expectFillDateResponse && !gotFillDateResponse)
        {
            return false;
        }
        if (expectFirstUseDateResponse && !gotFirstUseDateResponse)
        {
            return false;
        }
        if (expectBurstResponses)
        {
            if (burstResponseChannels.Count < 16)
            {
                return false;
            }
        }
        if (expectScentNameResponses)
        {
            if (scentNameResponseChannels.Count < 16)
            {
                return false;
            }
        }
        if (expectColorResponses)
        {
            if (colorResponseChannels.Count < 16)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Sets the known serial from DeviceStatus only when none is known yet, so a stored serial is
    /// never overwritten here.
    /// </summary>
    private void SeedCacheIdentityFromDeviceStatus()
    {
        if (DeviceStatus.instance == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(lastCartridgeSerial))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(DeviceStatus.instance.cartridgeSerial))
        {
            return;
        }

        string normalized = DeviceStatus.instance.cartridgeSerial.Trim();
        lastCartridgeSerial = normalized;
    }

    /// <summary>
    /// A blank serial on either side counts as unchanged; otherwise trimmed serials are compared
    /// case-sensitively.
    /// </summary>
    private bool HasSerialChangedFromLastKnown()
    {
        if (DeviceStatus.instance == null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(DeviceStatus.instance.cartridgeSerial) ||
            string.IsNullOrWhiteSpace(lastCartridgeSerial))
        {
            return false;
        }

        return !string.Equals(
            DeviceStatus.instance.cartridgeSerial.Trim(),
            lastCartridgeSerial.Trim(),
            System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Sufficient means serial, pack name and first-use date are known and, when channel data is
    /// requested, the first 16 channels all have names.
    /// </summary>
    private bool HasSufficientCachedDataForModal()
    {
        if (DeviceStatus.instance == null)
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(DeviceStatus.instance.cartridgeSerial))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(DeviceStatus.instance.scentPackName))
        {
            return false;
        }
        if (string.IsNullOrWhiteSpace(DeviceStatus.instance.cartridgeFirstUseDate))
        {
            return false;
        }
        if (!requestChannelDataOnRefresh)
        {
            return true;
        }

        if (DeviceStatus.instance.channelData == null || DeviceStatus.instance.channelData.Count < 16)
        {
            return false;
        }
        for (int i = 0; i < 16; i++)
        {
            string scentName = DeviceStatus.instance.channelData[i].name;
            if (string.IsNullOrWhiteSpace(scentName))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks the cache for a complete 16-channel layout under the current pack name.
    /// </summary>
    private bool HasKnownCurrentLayout()
    {
        if (DeviceStatus.instance == null)
        {
            return false;
        }

        return CartridgeDataCache.HasCompletePackLayout(
            DeviceStatus.instance.scentPackName,
            16);
    }

    /// <summary>
    /// Date data is looked up by cartridge serial, so a new cartridge always reads its dates again.
    /// </summary>
    private bool HasCachedDatesForCurrentCartridge()
    {
        if (DeviceStatus.instance == null)
        {
            return false;
        }

        return CartridgeDataCache.HasCachedDateData(DeviceStatus.instance.cartridgeSerial);
    }

    /// <summary>
    /// Fixed 40 ms gap after every request sent by the dispatch coroutines.
    /// </summary>
    private static System.Collections.IEnumerator WaitForRequestSpacing()
    {
        yield return new WaitForSeconds(0.04f);
    }

    /// <summary>
    /// Requests go out only while connected, after init data loaded, outside the onboarding and
    /// metadata phases, and while the cartridge is not known to be missing.
    /// </summary>
    private bool CanRequestCartridgeInfo()
    {
        return ConnectionManager.instance != null &&
               ConnectionManager.instance.isConnected &&
               DeviceStatus.instance != null &&
               DeviceStatus.instance.initDataLoaded &&
               !QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress &&
               !MainMobileFlowController.SuppressGlobalAppLoadingForMobileOnboarding &&
               !DesktopSetupFlowController.SuppressGlobalAppLoadingForDesktopOnboarding &&
               !IsKnownCartridgeMissing();
    }

    /// <summary>
    /// Missing only when the app manager knows the presence state and reports no cartridge; unknown
    /// presence counts as present.
    /// </summary>
    private bool IsKnownCartridgeMissing()
    {
        return cachedAppManager != null &&
               cachedAppManager.HasKnownCartridgePresence &&
               !cachedAppManager.HasCartridgeInserted;
    }

    /// <summary>
    /// Depth-first search of root and its descendants for an exact ordinal name match; returns the
    /// first match in child order.
    /// </summary>
    private static Transform FindDeepExact(Transform root, string exactName)
    {
        if (root == null || string.IsNullOrWhiteSpace(exactName))
        {
            return null;
        }

        if (string.Equals(root.name, exactName, System.StringComparison.Ordinal))
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindDeepExact(root.GetChild(i), exactName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }
}
