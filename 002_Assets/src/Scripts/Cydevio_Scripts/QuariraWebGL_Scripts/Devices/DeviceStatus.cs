/*
 * Keeps one shared record of the connected scent device and its cartridge. It fills the record by
 * sending requests through ConnectionManager and parsing the replies that MessageQueueManager
 * passes to OnHandleResponse. Init or InitForOnboarding binds the record to the current connection
 * session, clears it and starts a coroutine that spaces requests MESSAGE_DELAY seconds apart along
 * either a short cached path or a full legacy path. The refresh ends when the queue reports end
 * message 0 (FinishRefresh) or a timeout (FinishRefreshError), and both outcomes raise
 * OnInitComplete. Replies are stored only while the session they were requested under is still
 * current, and cartridge identity, layout, burst counts and dates are mirrored into
 * CartridgeDataCache so later starts can skip requests.
 */
using DG.Tweening;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.Networking;
using DG.Tweening;
using System.Text;
using Newtonsoft.Json;
using System;
using SELDEREX;
using SELDEREX.API;

public class DeviceStatus : MonoBehaviour
{
    /// <summary>
    /// Init and InitForOnboarding show the AppLoadingBlocker under this token, and every finish
    /// path hides it by the same token, so the Show and Hide calls must keep using one value.
    /// </summary>
    const string LoadingBlockerToken = "device_status_init";
    const float LoadingBlockerTimeoutSeconds = 45f;

    [Header("Updating Firmware")]
    public bool isFirmwareUpdating = false;

    public Color pinkInternalColor;

    /// <summary>
    /// InitCoroutine checks this after the request sequence; when it is set, one
    /// SendAppTypeToDevice call and one delay run before the closing queue message.
    /// </summary>
    [Tooltip("When enabled, DeviceStatus init sends the app-owned app-type command to firmware. "
           + "Disabled by default to avoid automatic mode changes.")]
    public bool sendAppTypeOnInit = false;


    // Init Complete Event to trigger other scripts after device is ready.
    public static event System.Action<bool> OnInitComplete;

    // Battery telemetry event for output scripts that need realtime battery UI updates.
    public static event System.Action<float> OnBatteryLevelChanged;

    [Header("Device Info")]
    /* Device Information */
    public bool initDataLoaded = false;
    /// <summary>
    /// Per-tube settings indexed by tube number. InitCoroutine replaces this with NUM_TUBES default
    /// entries before requesting, and the SaveLocal setters index it without checks, so it must be
    /// allocated and the tube must be in range before they run.
    /// </summary>
    public TubeData[] tubeData;
    /// <summary>
    /// Passed as the app type by SendAppTypeToDevice.
    /// </summary>
    public bool internalApp = true;
    /// <summary>
    /// A fraction from 0 to 1. batteryLevelKnown separates a real zero reading from the cleared
    /// state, so the first reading after a clear always raises OnBatteryLevelChanged.
    /// </summary>
    public float batteryLevel;
    public bool batteryLevelKnown;
    public string cartridgeSerial;
    public string cartridgeFillDate;
    public string cartridgeFirstUseDate;
    public string deviceSerial;
    public string deviceName;
    public string deviceVersion;
    public string firmwareVersion;
    public bool deviceUpdate;
    public bool isApp;

    [Header("Learned Cartridge Cache")]
    [SerializeField] private bool useLearnedCartridgeCache = true;
    /// <summary>
    /// Passed to CartridgeDataCache.HasFreshBurstCounts as the age window, so the fast path reuses
    /// cached burst counts only inside it.
    /// </summary>
    [SerializeField] private float cachedDynamicDataFreshnessSeconds = 300f;
    /// <summary>
    /// Longest wait, in unscaled seconds, for both the cartridge serial reply and the scent pack
    /// name reply in the fast path; zero or less skips the wait.
    /// </summary>
    [SerializeField] private float cartridgeIdentityWaitTimeoutSeconds = 1.25f;
    [FormerlySerializedAs("ChannelData")]
    public List<TubeData> channelData = new();
    public string scentPackName = "";
    public string os = "";
    public string osLong = "";

    [Header("Warning Variables")]
    public bool isWarning = false;
    public GameObject warningsOverlay, warningIcon;
    /// <summary>
    /// Init resets these to true. SaveLocalBurstCount can clear burstCountGood, every battery
    /// update recomputes batteryLevelGood, and FinishRefresh turns any false flag into isWarning.
    /// </summary>
    public bool burstCountGood = true;
    public bool batteryLevelGood = true;
    public bool scentPackNameGood = true;
    public string[] gameScentNames;
    public List<string> missingScentNames;

    // Constants...
    public const float MAX_BURST_COUNT = 40000f;
    public const int MAX_DEVICE_NAME_LENGTH = 6;
    /// <summary>
    /// SaveLocalBurstCount marks a tube low once its count is above this value.
    /// </summary>
    const int BURST_COUNT_WARNING = 80000;
    /// <summary>
    /// Fraction below which batteryLevelGood turns false. A percent of 25 reads as 0.25 and still
    /// counts as good.
    /// </summary>
    const float BATTERY_LEVEL_WARNING = 0.25f;

    /// <summary>
    /// Gap in seconds between queued requests, so one 16-tube loop takes at least 0.64 s.
    /// </summary>
    public const float MESSAGE_DELAY = 0.04f;
    /// <summary>
    /// Number of tubes requested for each device, and the length given to tubeData on each init.
    /// </summary>
    public const int NUM_TUBES = 16;
    /// <summary>
    /// Awake searches SystemInfo.operatingSystem for these substrings in the order Android, iPhone,
    /// Mac, Windows.
    /// </summary>
    const string DEVICE_ANDROID = "Android";
    const string DEVICE_IPHONE = "iPhone";
    const string DEVICE_MAC = "Mac";
    const string DEVICE_WINDOWS = "Windows";
    /// <summary>
    /// FinishRefreshError writes this marker into the identity fields. HasValidMetadataValue treats
    /// it, in any letter case, like an empty value, so the next init requests those fields again.
    /// </summary>
    const string ERROR_MSG = "ERROR";
    public string gameScentPackName = "Vignettes_01";
    public float scentPackPercent = 1f;
    /// <summary>
    /// Cartridge key and date of the last first-use-date write. A later same-day write for the same
    /// key is skipped while these stay set, and ClearCurrentCartridgeData resets both.
    /// </summary>
    private string lastFirstUseDateWriteCartridgeKey = string.Empty;
    private string lastFirstUseDateWriteDate = string.Empty;


    /// <summary>
    /// Set by the first instance in Awake and cleared in OnDestroy; later instances remove
    /// themselves.
    /// </summary>
    public static DeviceStatus instance;

    public static event Action<int, Color> OnChannelColorChanged;
    public static event Action<string> OnDeviceNameChanged;
    private Coroutine _initRoutine;
    private bool suppressInitUI = false;
    private bool initInProgress = false;
    /// <summary>
    /// Manager and session id that the stored state belongs to. IsBoundToCurrentConnectionSession
    /// compares them with the live manager before any reply is stored.
    /// </summary>
    private ConnectionManager boundConnectionManager;
    private uint boundConnectionSessionId = 0;
    /// <summary>
    /// Set when the serial reply and the pack name reply arrive. WaitForCartridgeIdentity polls
    /// both flags, and ClearCurrentCartridgeData resets them.
    /// </summary>
    private bool cartridgeSerialResponseReceived = false;
    private bool scentPackNameResponseReceived = false;
    /// <summary>
    /// Manager whose BatteryPercentChanged event is currently subscribed; null when unhooked.
    /// </summary>
    private ConnectionManager batteryTelemetryConnection;
    /// <summary>
    /// True between a BLE battery poll and its reply. Over BLE, BatteryLevel replies are applied
    /// only while it is set, and it stops GetBatteryLevel from sending a second poll.
    /// </summary>
    private bool awaitingBleBatteryPollResponse = false;


    /// <summary>
    /// Destroy(this) removes only the duplicate component, not its GameObject, so the first
    /// instance keeps its state.
    /// </summary>
    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Debug.LogWarning("[DeviceStatus] Duplicate instance detected. Destroying duplicate component to preserve cached device state.");
            Destroy(this);
            return;
        }

        instance = this;

        GradientColor.Init();
        osLong = SystemInfo.operatingSystem;

        // The first matching substring wins, and a string that matches none of them leaves os
        // empty.
        if (osLong.Contains(DEVICE_ANDROID))
            os = DEVICE_ANDROID;
        else if (osLong.Contains(DEVICE_IPHONE))
            os = DEVICE_IPHONE;
        else if (osLong.Contains(DEVICE_MAC))
            os = DEVICE_MAC;
        else if (osLong.Contains(DEVICE_WINDOWS))
            os = DEVICE_WINDOWS;
    }

    /// <summary>
    /// Ties the battery subscription to the component's enabled state; Update hooks again if the
    /// manager appears later.
    /// </summary>
    private void OnEnable()
    {
        TryHookBatteryTelemetry();
    }

    private void OnDisable()
    {
        UnhookBatteryTelemetry();
    }

    private void OnDestroy()
    {
        UnhookBatteryTelemetry();
        // Only the registered instance clears the static, so destroying a rejected duplicate
        // leaves the singleton in place.
        if (instance == this)
            instance = null;
    }

    void Start()
    {
        // Each of these handlers checks the bound session itself, so queue events that belong to
        // an earlier connection are dropped.
        MessageQueueManager.OnTimeOut.AddListener(() => { OnMessageQueueManagerTimeout(); });
        MessageQueueManager.OnEndMessageRecieved.AddListener((int message) => { EndMessageCheck(message); });
        MessageQueueManager.OnHandleResponse.AddListener((byte[] response) => { OnHandleResponse(response); });

        TryHookBatteryTelemetry();
    }

    void Update()
    {
        // Keep this self-healing for setups where ConnectionManager.instance is
        // assigned after DeviceStatus.OnEnable. As soon as one exists, attach to
        // BatteryPercentChanged and consume the last cached advertised percent.
        if (batteryTelemetryConnection == null || batteryTelemetryConnection != ConnectionManager.instance)
            TryHookBatteryTelemetry();
    }

    void TryHookBatteryTelemetry()
    {
        // Copies that are not the singleton never subscribe, so a duplicate being removed cannot
        // push battery values.
        if (instance != this)
            return;

        ConnectionManager manager = ConnectionManager.instance;
        // Returning when already hooked to this manager keeps the per-frame call from Update from
        // adding the handler twice.
        if (manager == null || batteryTelemetryConnection == manager)
            return;

        // Detaching from the previous manager first means events from a replaced manager no longer
        // reach this component.
        UnhookBatteryTelemetry();
        batteryTelemetryConnection = manager;
        batteryTelemetryConnection.BatteryPercentChanged += HandleBatteryPercentChanged;

        // This covers timing cases where the app reaches DeviceStatus after the
        // BLE advertisement arrived and before this component/event hook was alive.
        TryApplyCachedBatteryPercent();
    }

    void UnhookBatteryTelemetry()
    {
        if (batteryTelemetryConnection == null)
            return;

        batteryTelemetryConnection.BatteryPercentChanged -= HandleBatteryPercentChanged;
        batteryTelemetryConnection = null;
    }

    void HandleBatteryPercentChanged(int percent)
    {
        SetBatteryPercent(percent);
    }

    void EndMessageCheck(int messageType)
    {
        // Only end message 0, during an active init that is still bound, completes the refresh;
        // other values and stale sessions are ignored.
        if (!initInProgress || !IsBoundToCurrentConnectionSession)
            return;

        if (messageType == 0)
            FinishRefresh();
    }

    void OnHandleResponse(byte[] packet)
    {
        if (!IsBoundToCurrentConnectionSession)
            return;

        // A packet needs at least a four-byte header: byte 1 holds the message type, byte 2 the
        // payload length, and the payload starts at byte 4.
        if (packet == null || packet.Length < 4)
            return;

        MessageTypes messageType = (MessageTypes)packet[1];
        // String cases decode exactly this many bytes from offset 4 and then trim trailing NUL
        // padding.
        int length = (int)packet[2];

        switch (messageType)
        {
            case MessageTypes.FirmwareVersion:
                {
                    SaveLocalFirmwareVersion(Encoding.UTF8.GetString(packet, 4, length).TrimEnd('\0'));
                }
                break;

            case MessageTypes.CHANNEL_DATA_RESPONSE:
            case MessageTypes.TMAXT_RESPONSE:
            case MessageTypes.FREQ_RESPONSE:
                // The tube index in byte 4 must fit tubeData, and eight bytes hold the index plus
                // one three-byte value.
                if (tubeData != null && packet.Length >= 8 && packet[4] < tubeData.Length)
                {
                    // [ch, 3-byte values]: tMaxT, frequency, or bursts, sMaxT, tMaxT and frequency for channel data.
                    int tube = packet[4];
                    // Reads value i as a 24-bit big-endian number; bytes 0x00 0x01 0x2C at offsets
                    // 5 to 7 give 300.
                    int Value(int i) => packet[5 + 3 * i] << 16 | packet[6 + 3 * i] << 8 | packet[7 + 3 * i];
                    if (messageType == MessageTypes.TMAXT_RESPONSE)
                        SaveLocalTMaxT(tube, Value(0));
                    else if (messageType == MessageTypes.FREQ_RESPONSE)
                        SaveLocalFreq(tube, Value(0));
                    else if (packet.Length >= 17)
                    {
                        // Channel data carries four values. Value 0 is not stored here, and the
                        // last value ends at byte 16, which is why 17 bytes are required.
                        SaveLocalSMaxT(tube, Value(1));
                        SaveLocalTMaxT(tube, Value(2));
                        SaveLocalFreq(tube, Value(3));
                    }
                }
                break;

            case MessageTypes.DEVICE_VERSION_RESPONSE:
                SaveLocalDeviceVersion(Encoding.UTF8.GetString(packet, 4, length).TrimEnd('\0'));
                break;

            case MessageTypes.DeviceSerialNumber:
                {
                    string str = Encoding.UTF8.GetString(packet, 4, length).TrimEnd('\0');
                    SaveLocalDeviceSerial(str);
                }
                break;

            case MessageTypes.CartridgeSerialNumber:
                {
                    // The serial is stored first. Then the identity pair goes to
                    // QuariraAppManager, cached state for the cartridge is applied including burst
                    // counts, the identity is recorded in the cache, and a recorded first-use
                    // write is moved onto the serial key.
                    cartridgeSerialResponseReceived = true;
                    cartridgeSerial = Encoding.UTF8.GetString(packet, 4, length).TrimEnd('\0');
                    QuariraAppManager.Instance?.ObserveCartridgeIdentity(scentPackName, cartridgeSerial);
                    TryApplyLearnedCartridgeCache(true);
                    CartridgeDataCache.UpdateCartridgeIdentity(cartridgeSerial, scentPackName);
                    UpdateFirstUseDateWriteKeyForResolvedCartridge();
                }
                break;

            case MessageTypes.CartridgeFillDate:
                {
                    cartridgeFillDate = Encoding.UTF8.GetString(packet, 4, length).TrimEnd('\0');
                    // Dates are cached under the serial and pack name known when the reply
                    // arrives, not under values that come later.
                    CartridgeDataCache.UpdateCartridgeDates(cartridgeSerial, scentPackName, cartridgeFillDate, cartridgeFirstUseDate);
                }
                break;

            case MessageTypes.CartridgeFirstUseDate:
                {
                    // An empty first-use date may be replaced by today's date, which is then also
                    // written to the cartridge.
                    HandleCartridgeFirstUseDateResponse(Encoding.UTF8.GetString(packet, 4, length).TrimEnd('\0'));
                }
                break;

            case MessageTypes.CartridgeScentPackName:
                {
                    scentPackNameResponseReceived = true;
                    // Either identity reply can arrive first, so both cases repeat observation and
                    // cache application with whatever pair is known so far.
                    SetScentPackName(Encoding.UTF8.GetString(packet, 4, length).TrimEnd('\0'));
                    QuariraAppManager.Instance?.ObserveCartridgeIdentity(scentPackName, cartridgeSerial);
                    TryApplyLearnedCartridgeCache(true);
                    CartridgeDataCache.UpdateCartridgeIdentity(cartridgeSerial, scentPackName);
                    UpdateFirstUseDateWriteKeyForResolvedCartridge();
                }
                break;

            case MessageTypes.DeviceName:
                {
                    string name = Encoding.UTF8.GetString(packet, 4, length).TrimEnd('\0');
                    deviceName = name;
                    // Device name replies are stored as received, without the length limit that
                    // SetDeviceName applies.
                    OnDeviceNameChanged?.Invoke(name);
                }
                break;

            case MessageTypes.ChannelColor:
                {
                    if (packet.Length >= 8)
                    {
                        // Bytes 5 to 7 are red, green and blue on a 0 to 255 scale; for example
                        // 255, 128, 0 gives (1, 0.502, 0).
                        Color clr = new Color((float)packet[5] / 255f, (float)packet[6] / 255f, (float)packet[7] / 255f);
                        SetChannelColor(packet[4], clr);
                        CartridgeDataCache.UpdatePackLayoutColor(scentPackName, packet[4], clr);
                    }
                }
                break;

            case MessageTypes.CartridgePackName:
                {
                    if (packet.Length >= 5)
                    {
                        // The payload is the channel index followed by length − 1 name bytes, so a
                        // length of 0 or 1 stores an empty name.
                        int index = (int)packet[4];

                        // Pads the list with default entries until the index exists; for example,
                        // index 5 on an empty list adds six entries.
                        while (channelData.Count <= index)
                            channelData.Add(default(TubeData));

                        string packName = length > 1 ? Encoding.UTF8.GetString(packet, 5, length - 1).TrimEnd('\0') : string.Empty;
                        // The list entry is read out, changed and written back, so the change
                        // reaches the list even when TubeData is a value type; tubeData array
                        // elements are changed in place.
                        TubeData currentChannelData = channelData[index];
                        currentChannelData.name = packName;
                        currentChannelData.tube = index;
                        channelData[index] = currentChannelData;

                        if (tubeData != null && index < tubeData.Length)
                        {
                            tubeData[index].name = packName;
                            tubeData[index].tube = index;
                        }

                        CartridgeDataCache.UpdatePackLayoutName(scentPackName, index, packName);
                    }
                }
                break;

            case MessageTypes.BurstCount:
                {
                    if (packet.Length >= 8)
                    {
                        int index = (int)packet[4];

                        while (channelData.Count <= index)
                            channelData.Add(default(TubeData));

                        // A 24-bit count, most significant byte first; 0x00 0x03 0xE8 reads as
                        // 1000.
                        int bc = packet[5] << 16 | packet[6] << 8 | packet[7];
                        TubeData tChannelData = channelData[index];
                        tChannelData.burstCount = bc;
                        tChannelData.tube = index;
                        channelData[index] = tChannelData;

                        if (tubeData != null && index < tubeData.Length)
                        {
                            tubeData[index].burstCount = bc;
                            tubeData[index].tube = index;
                        }

                        // Burst counts are cached per cartridge serial and channel so the fast
                        // path can reuse them while they are fresh.
                        CartridgeDataCache.UpdateBurstCount(cartridgeSerial, scentPackName, index, bc);
                    }
                }
                break;

            case MessageTypes.BatteryLevel:
                {
                    // Over BLE, unrequested BatteryLevel replies are dropped in favour of
                    // advertised percents, and only the reply to an outstanding poll is applied.
                    if (!ShouldUseProtocolBatteryFallback() && !awaitingBleBatteryPollResponse)
                        break;

                    awaitingBleBatteryPollResponse = false;
                    // The raw byte is on a 0 to 255 scale and SetBatteryLevel converts it; an
                    // empty payload counts as 0.
                    int level = length > 0 ? packet[4] : 0;
                    SetBatteryLevel(level);
                }
                break;
        }
    }

    void OnMessageQueueManagerTimeout()
    {
        // Timeouts outside a bound init are ignored. Otherwise the request coroutine is stopped
        // before the error values are written, so no further requests go out.
        if (!initInProgress || !IsBoundToCurrentConnectionSession)
            return;

        if (_initRoutine != null)
        {
            StopCoroutine(_initRoutine);
            _initRoutine = null;
        }

        FinishRefreshError();
    }

    /// <summary>
    /// Resets cartridge identity, dates, first-use write tracking and both channel collections.
    /// tubeData keeps its length, but each element becomes default.
    /// </summary>
    public void ClearCurrentCartridgeData()
    {
        scentPackName = string.Empty;
        cartridgeSerial = string.Empty;
        cartridgeFillDate = string.Empty;
        cartridgeFirstUseDate = string.Empty;
        cartridgeSerialResponseReceived = false;
        scentPackNameResponseReceived = false;
        lastFirstUseDateWriteCartridgeKey = string.Empty;
        lastFirstUseDateWriteDate = string.Empty;

        if (channelData == null)
            channelData = new List<TubeData>();
        else
            channelData.Clear();

        if (tubeData != null)
        {
            for (int i = 0; i < tubeData.Length; i++)
                tubeData[i] = default;
        }
    }

    /// <summary>
    /// With preserveIdentityMetadata set, the four device identity strings survive, so the
    /// Request*IfMissing steps can skip them; battery, update and load flags are always reset.
    /// </summary>
    public void ClearAllData(bool preserveIdentityMetadata = false)
    {
        string preservedDeviceSerial = preserveIdentityMetadata ? deviceSerial : string.Empty;
        string preservedDeviceName = preserveIdentityMetadata ? deviceName : string.Empty;
        string preservedDeviceVersion = preserveIdentityMetadata ? deviceVersion : string.Empty;
        string preservedFirmwareVersion = preserveIdentityMetadata ? firmwareVersion : string.Empty;

        ClearCurrentCartridgeData();
        batteryLevel = 0f;
        batteryLevelKnown = false;
        awaitingBleBatteryPollResponse = false;
        deviceSerial = preservedDeviceSerial;
        deviceName = preservedDeviceName;
        deviceVersion = preservedDeviceVersion;
        firmwareVersion = preservedFirmwareVersion;
        deviceUpdate = false;
        isApp = false;
        initDataLoaded = false;

        // The status screen is cleared as well, unless an onboarding refresh has suppressed init
        // UI.
        if (!suppressInitUI && MyScreen_Device_Status.instance != null)
            MyScreen_Device_Status.instance.ClearAllData();
    }

    public uint BoundConnectionSessionId
    {
        get { return boundConnectionSessionId; }
    }

    /// <summary>
    /// True only while a connected manager with a non-zero session id is the same manager, with the
    /// same id, that BeginConnectionSession recorded.
    /// </summary>
    public bool IsBoundToCurrentConnectionSession
    {
        get
        {
            ConnectionManager manager = ConnectionManager.instance;
            return manager != null
                && manager.isConnected
                && manager.ConnectionSessionId != 0
                && boundConnectionManager == manager
                && boundConnectionSessionId == manager.ConnectionSessionId;
        }
    }

    /// <summary>
    /// Rebinds only when the manager or the session id differs. A rebind stops any running init,
    /// wipes all state including identity metadata, then picks up an already advertised battery
    /// percent. When nothing usable is connected it returns false and leaves the old binding.
    /// </summary>
    public bool BeginConnectionSession(ConnectionManager manager = null)
    {
        if (manager == null)
            manager = ConnectionManager.instance;

        if (manager == null || !manager.isConnected || manager.ConnectionSessionId == 0)
            return false;

        if (boundConnectionManager == manager && boundConnectionSessionId == manager.ConnectionSessionId)
            return true;

        StopInitCoroutine();
        boundConnectionManager = manager;
        boundConnectionSessionId = manager.ConnectionSessionId;
        ClearAllData();
        TryApplyCachedBatteryPercent();
        Debug.Log($"[DeviceStatus] Bound fresh device state to connection session {boundConnectionSessionId}. " +
                  $"deviceId='{manager.GetActiveDeviceId() ?? string.Empty}'.");
        return true;
    }

    public void InvalidateConnectionSession()
    {
        StopInitCoroutine();
        boundConnectionManager = null;
        boundConnectionSessionId = 0;
        ClearAllData();
    }

    /// <summary>
    /// Takes the fast path when the cache is enabled and either init UI is suppressed or the
    /// loading logo is not visible in the hierarchy.
    /// </summary>
    bool ShouldUseFastCartridgeInit()
    {
        if (!useLearnedCartridgeCache)
            return false;

        // Keep the visible StartUp path conservative so a failed identity read
        // can still fall back to firmware before showing the readiness screen.
        return suppressInitUI || LoadingLogo.instance == null || !LoadingLogo.instance.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Applies cached cartridge state and cached pack layout separately, and returns true if either
    /// applied; burst counts come from the cache only when includeBurstCounts is set.
    /// </summary>
    bool TryApplyLearnedCartridgeCache(bool includeBurstCounts)
    {
        if (!useLearnedCartridgeCache)
            return false;

        bool applied = CartridgeDataCache.TryApplyCachedCartridgeState(this, includeBurstCounts);
        if (CartridgeDataCache.TryApplyCachedPackLayout(this))
            applied = true;

        return applied;
    }

    /// <summary>
    /// Each cache check returns false when the cache is disabled, which sends the fast path back to
    /// firmware requests for that data.
    /// </summary>
    bool HasCachedChannelLayout()
    {
        return useLearnedCartridgeCache && CartridgeDataCache.HasCompletePackLayout(scentPackName, NUM_TUBES);
    }

    bool HasFreshCachedBurstCounts()
    {
        return useLearnedCartridgeCache && CartridgeDataCache.HasFreshBurstCounts(cartridgeSerial, cachedDynamicDataFreshnessSeconds, NUM_TUBES);
    }

    bool HasCachedCartridgeDates()
    {
        return useLearnedCartridgeCache && CartridgeDataCache.HasCachedDateData(cartridgeSerial);
    }

    IEnumerator WaitForCartridgeIdentity()
    {
        if (cartridgeIdentityWaitTimeoutSeconds <= 0f)
            yield break;

        // Unscaled time keeps the deadline moving even when Time.timeScale is zero.
        float deadline = Time.unscaledTime + cartridgeIdentityWaitTimeoutSeconds;
        while (Time.unscaledTime < deadline)
        {
            if (cartridgeSerialResponseReceived && scentPackNameResponseReceived)
                yield break;

            yield return null;
        }
    }

    static bool HasValidMetadataValue(string value)
    {
        // Null, blank and the ERROR marker all count as missing.
        return !string.IsNullOrWhiteSpace(value) &&
               !string.Equals(value, ERROR_MSG, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each Request*IfMissing step skips both its request and its delay when a valid value already
    /// exists, for example one kept by ClearAllData(true).
    /// </summary>
    IEnumerator RequestFirmwareVersionIfMissing()
    {
        if (HasValidMetadataValue(firmwareVersion))
            yield break;

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Firmware Version");
        GetFirmwareVersion();
        yield return new WaitForSeconds(MESSAGE_DELAY);
    }

    IEnumerator RequestDeviceVersionIfMissing()
    {
        if (HasValidMetadataValue(deviceVersion))
            yield break;

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Device Version");
        GetDeviceVersion();
        yield return new WaitForSeconds(MESSAGE_DELAY);
    }

    IEnumerator RequestDeviceNameIfMissing()
    {
        if (HasValidMetadataValue(deviceName))
            yield break;

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Device Name");
        GetDeviceName();
        yield return new WaitForSeconds(MESSAGE_DELAY);
    }

    IEnumerator RunFastInitRequests()
    {
        // Fast StartUp only asks firmware for identity and changing telemetry.
        // Cached/default channel layout is restored before this coroutine runs.
        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Identify Cartridge");
        // The pack name is requested before the serial. Both answers are awaited before the cache
        // is consulted, because the cache is keyed by them.
        GetScentPackName();
        yield return new WaitForSeconds(MESSAGE_DELAY);
        GetCartridgeSerial();
        yield return new WaitForSeconds(MESSAGE_DELAY);
        yield return WaitForCartridgeIdentity();
        // Applies cached state for the identity now known, so the three checks below see the
        // restored values.
        TryApplyLearnedCartridgeCache(true);

        bool needsChannelLayout = !HasCachedChannelLayout();
        bool needsBurstCounts = !HasFreshCachedBurstCounts();
        bool needsDateRefresh = !HasCachedCartridgeDates();

        if (needsChannelLayout)
        {
            if (!suppressInitUI && LoadingLogo.instance != null)
                LoadingLogo.instance.UpdateText("Learn Cartridge Layout");

            for (int i = 0; i < NUM_TUBES; i++)
            {
                GetChannelData(i);
                yield return new WaitForSeconds(MESSAGE_DELAY);
            }

            // GetChannelData already requests each channel's burst count, so the separate burst
            // loop is skipped.
            needsBurstCounts = false;
        }
        else if (needsBurstCounts)
        {
            if (!suppressInitUI && LoadingLogo.instance != null)
                LoadingLogo.instance.UpdateText("Get Burst Count");

            for (int i = 0; i < NUM_TUBES; i++)
            {
                GetBurstCount(i);
                yield return new WaitForSeconds(MESSAGE_DELAY);
            }
        }

        // Date formatting can be firmware-version dependent. Only query them
        // when the learned safe cache for this cartridge is unavailable.
        if (needsDateRefresh)
        {
            if (!suppressInitUI && LoadingLogo.instance != null)
                LoadingLogo.instance.UpdateText("Get Cartridge Fill Date");
            GetCartridgeFillDate();
            yield return new WaitForSeconds(MESSAGE_DELAY);

            if (!suppressInitUI && LoadingLogo.instance != null)
                LoadingLogo.instance.UpdateText("Get Cartridge First Use Date");
            GetCartridgeFirstUseDate();
            yield return new WaitForSeconds(MESSAGE_DELAY);
        }

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Battery Level");
        GetBatteryLevel();
        yield return new WaitForSeconds(MESSAGE_DELAY);

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Device Serial Number");
        GetDeviceSerial();
        yield return new WaitForSeconds(MESSAGE_DELAY);

        yield return RequestFirmwareVersionIfMissing();
        yield return RequestDeviceVersionIfMissing();
        yield return RequestDeviceNameIfMissing();
    }

    IEnumerator RunLegacyInitRequests()
    {
        // Compatibility fallback for firmware/cartridges without a usable cache,
        // or for onboarding/settings entry points that still use suppressInitUI.
        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Tube Data");

        // Each GetChannelData call sends color, burst count and channel data requests for one
        // tube, with only one MESSAGE_DELAY between tubes.
        for (int i = 0; i < NUM_TUBES; i++)
        {
            GetChannelData(i);
            yield return new WaitForSeconds(MESSAGE_DELAY);
        }

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Max Threshold");

        for (int i = 0; i < NUM_TUBES; i++)
        {
            GetSMaxT(i);
            yield return new WaitForSeconds(MESSAGE_DELAY);
        }

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Scent Pack Name");
        GetScentPackName();
        yield return new WaitForSeconds(MESSAGE_DELAY);

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Cartridge Fill Date");
        GetCartridgeFillDate();
        yield return new WaitForSeconds(MESSAGE_DELAY);

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Cartridge First Use Date");
        GetCartridgeFirstUseDate();
        yield return new WaitForSeconds(MESSAGE_DELAY);

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Cartridge Serial Number");
        GetCartridgeSerial();
        yield return new WaitForSeconds(MESSAGE_DELAY);

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Battery Level");
        GetBatteryLevel();
        yield return new WaitForSeconds(MESSAGE_DELAY);

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Get Device Serial Number");
        GetDeviceSerial();
        yield return new WaitForSeconds(MESSAGE_DELAY);

        yield return RequestFirmwareVersionIfMissing();
        yield return RequestDeviceVersionIfMissing();
        yield return RequestDeviceNameIfMissing();
    }

    public void InitWarnings()
    {
        // Needs both warning objects to be assigned, and the overlay must carry a Warnings
        // component.
        warningsOverlay.SetActive(true);
        warningsOverlay.GetComponent<Warnings>().Show();
        warningIcon.SetActive(true);
    }

    public void HideWarnings()
    {
        warningsOverlay.SetActive(false);
        warningIcon.SetActive(false);
    }

    /// <summary>
    /// A completion that arrives after the session changed or the init stopped still hides the
    /// loading blocker, so the blocker is released on every path.
    /// </summary>
    public void FinishRefresh()
    {
        if (!initInProgress || !IsBoundToCurrentConnectionSession)
        {
            Debug.LogWarning("[DeviceStatus] Ignored stale init completion from a prior connection session.");
            StopInitCoroutine();
            AppLoadingBlocker.Hide(LoadingBlockerToken);
            return;
        }

        initInProgress = false;
        _initRoutine = null;
        AppLoadingBlocker.Hide(LoadingBlockerToken);
        // The cache is flushed only on successful completion.
        CartridgeDataCache.Flush();

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Refresh Complete");

        // isWarning is recomputed from the three flags on each completion.
        if (burstCountGood == false || batteryLevelGood == false || scentPackNameGood == false)
            isWarning = true;
        else
            isWarning = false;

        initDataLoaded = true;
        OnInitComplete?.Invoke(true);

        // The status screen fades half a second later through a DOTween delayed call.
        if (!suppressInitUI && MyScreen_Device_Status.instance != null)
            DOVirtual.DelayedCall(0.5f, MyScreen_Device_Status.instance.FadeAwayRefresh);
    }

    public void FinishRefreshError()
    {
        // Returns unless an init is running, so callers reporting a failure outside an init set
        // initInProgress first, as Init does when no session binds.
        if (!initInProgress)
            return;

        initInProgress = false;
        _initRoutine = null;
        AppLoadingBlocker.Hide(LoadingBlockerToken);
        // Identity fields become the ERROR marker, which HasValidMetadataValue rejects so later
        // inits request them again; tube and channel data are left as they were.
        scentPackName = ERROR_MSG;
        batteryLevel = 0f;
        batteryLevelKnown = false;
        awaitingBleBatteryPollResponse = false;
        cartridgeSerial = ERROR_MSG;
        cartridgeFirstUseDate = ERROR_MSG;
        deviceSerial = ERROR_MSG;
        deviceName = ERROR_MSG;
        deviceVersion = ERROR_MSG;
        cartridgeFillDate = ERROR_MSG;
        firmwareVersion = ERROR_MSG;
        initDataLoaded = false;

        if (!suppressInitUI && LoadingLogo.instance != null)
            LoadingLogo.instance.UpdateText("Error Loading Data");

        if (!suppressInitUI && MyScreen_Device_Status.instance != null)
            MyScreen_Device_Status.instance.UpdateData();

        OnInitComplete?.Invoke(false);
    }

    public void Init()
    {
        // The blocker is shown before any check so that the failure path's FinishRefreshError can
        // hide it.
        AppLoadingBlocker.Show(LoadingBlockerToken, "Loading Data", LoadingBlockerTimeoutSeconds);
        suppressInitUI = false;

        // When no connection binds, initInProgress is set only so that FinishRefreshError runs and
        // reports false.
        if (!BeginConnectionSession())
        {
            initInProgress = true;
            FinishRefreshError();
            return;
        }

        // A full clear, identity metadata included, so every Request*IfMissing step asks the
        // firmware.
        ClearAllData();

        // Warning flags start good and only data read during this refresh turns them off.
        burstCountGood = true;
        batteryLevelGood = true;
        scentPackNameGood = true;

        // BeginConnectionSession already stops the routine on a new session; this covers a
        // repeated Init on the same session.
        if (_initRoutine != null)
        {
            StopCoroutine(_initRoutine);
            _initRoutine = null;
        }

        initInProgress = true;
        _initRoutine = StartCoroutine(InitCoroutine());
    }

    public void InitForOnboarding(bool showLoadingBlocker = true)
    {
        // Used by YourCatridge during onboarding: refresh state silently and
        // let the screen render its own "Checking your cartridge" UI.
        if (showLoadingBlocker)
            AppLoadingBlocker.Show(LoadingBlockerToken, "Loading Data", LoadingBlockerTimeoutSeconds);
        // With init UI suppressed, ShouldUseFastCartridgeInit chooses the fast path whenever the
        // cache is enabled.
        suppressInitUI = true;

        if (!BeginConnectionSession())
        {
            initInProgress = true;
            FinishRefreshError();
            return;
        }

        // Identity metadata survives only when the session was already bound; a new session has
        // just been wiped in full by BeginConnectionSession.
        ClearAllData(preserveIdentityMetadata: true);

        burstCountGood = true;
        batteryLevelGood = true;
        scentPackNameGood = true;

        if (_initRoutine != null)
        {
            StopCoroutine(_initRoutine);
            _initRoutine = null;
        }

        initInProgress = true;
        _initRoutine = StartCoroutine(InitCoroutine());
    }

    /// <summary>
    /// Clears initInProgress first, so end and timeout messages that arrive later are ignored.
    /// </summary>
    public void StopInitCoroutine()
    {
        initInProgress = false;
        if (_initRoutine != null)
        {
            StopCoroutine(_initRoutine);
            _initRoutine = null;
        }
    }

    IEnumerator InitCoroutine()
    {
        Debug.Log("InitCoroutine()!");

        // Reads ConnectionManager.instance without a null check, relying on BeginConnectionSession
        // having just found one. States other than test or on end the init as an error.
        if (ConnectionManager.instance.deviceState == DeviceState.test || ConnectionManager.instance.deviceState == DeviceState.on)
        {
            // Set Device State to ON
            if (ConnectionManager.instance.deviceState == DeviceState.test)
            {
                if (!suppressInitUI && LoadingLogo.instance != null)
                    LoadingLogo.instance.UpdateText("Setting Device State");

                // Sends the set value that the manager maps from the current state, then waits one
                // delay before requesting data.
                byte[] data = { ConnectionManager.instance.GetDeviceSetStateValue(ConnectionManager.instance.deviceState) };
                ConnectionManager.instance.SendData(MessageTypes.DeviceStateSet, -1, data, false);

                yield return new WaitForSeconds(MESSAGE_DELAY);
            }

            // A fresh NUM_TUBES array lets response handlers index every tube; values from the
            // previous init are dropped.
            tubeData = new TubeData[NUM_TUBES];

            if (ShouldUseFastCartridgeInit())
                yield return RunFastInitRequests();
            else
                yield return RunLegacyInitRequests();

            if (sendAppTypeOnInit)
            {
                SendAppTypeToDevice();
                yield return new WaitForSeconds(MESSAGE_DELAY);
            }

            if (!suppressInitUI && LoadingLogo.instance != null)
                LoadingLogo.instance.UpdateText("Completing Initialization...");

            // Give the final BLE writes a short window to land before firmware is
            // asked to leave standby telemetry mode.
            yield return new WaitForSeconds(0.12f);
            // Completion is not signalled here; it arrives later as end message 0 or as a queue
            // timeout.
            MessageQueueManager.Add(new byte[] { 100, 0 });
        }
        else
        {
            FinishRefreshError();
        }
    }

    void FadeAwayConnected()
    {
        // Fades the Connected canvas to zero over 0.25 s. ResetConnect then restores full alpha at
        // once and hides the object, so its next activation starts opaque.
        DOTweenModuleUI.DOFade(Connected.instance.GetComponent<CanvasGroup>(), 0, 0.25f).OnComplete(ResetConnect);
        Debug.Log("MessageQueueManager.messageQueue.Count:" + MessageQueueManager.messageQueue.Count);
    }

    void ResetConnect()
    {
        DOTweenModuleUI.DOFade(Connected.instance.GetComponent<CanvasGroup>(), 1, 0);
        Connected.instance.gameObject.SetActive(false);
    }

    /// <summary>
    /// Sends three requests for tube i, color, burst count and channel data, back to back with no
    /// delay between them.
    /// </summary>
    public void GetChannelData(int i)
    {
        GetChannelColor(i);
        GetBurstCount(i);
        ConnectionManager.instance.SendData(MessageTypes.ChannelData, i);
    }

    public void GetChannelColor(int i)
    {
        ConnectionManager.instance.SendData(MessageTypes.ChannelColor, i);
    }

    public void SetChannelColor(int i, Color color)
    {
        // When i is at or past the end of the list, one new entry holding the color is added at
        // the end.
        if (channelData.Count <= i)
        {
            TubeData data;
            data = default;
            data.color = color;
            channelData.Add(data);
        }
        else
        {
            TubeData data = channelData[i];
            data.color = color;
            channelData[i] = data;
        }

        // Listeners receive the color on every call, whether or not it changed.
        OnChannelColorChanged?.Invoke(i, color);
    }

    public void SetTubeName(int tube, string name)
    {
        // Indices past the array are logged and ignored; tubeData must not be null and tube must
        // not be negative.
        if (tube >= tubeData.Length)
        {
            Debug.Log("ERRROR, bad tube #: " + tube);
            return;
        }

        tubeData[tube].name = name;
        tubeData[tube].tube = tube;
    }

    /// <summary>
    /// Updates the local and cached dates only when a missing date could be resolved; otherwise the
    /// current value stays.
    /// </summary>
    public void SetCartridgeFirstUseDate()
    {
        if (TryResolveOrSetMissingCartridgeFirstUseDate(out string firstUseDate))
        {
            cartridgeFirstUseDate = firstUseDate;
            CartridgeDataCache.UpdateCartridgeDates(cartridgeSerial, scentPackName, cartridgeFillDate, cartridgeFirstUseDate);
        }
    }

    void HandleCartridgeFirstUseDateResponse(string firstUseDate)
    {
        // A non-empty reply is stored as received. An empty one is replaced only when today's date
        // was sent, now or earlier today for this cartridge; otherwise the empty value is stored.
        if (string.IsNullOrWhiteSpace(firstUseDate) && TryResolveOrSetMissingCartridgeFirstUseDate(out string resolvedFirstUseDate))
            firstUseDate = resolvedFirstUseDate;

        cartridgeFirstUseDate = firstUseDate;
        CartridgeDataCache.UpdateCartridgeDates(cartridgeSerial, scentPackName, cartridgeFillDate, cartridgeFirstUseDate);
    }

    bool TryResolveOrSetMissingCartridgeFirstUseDate(out string resolvedFirstUseDate)
    {
        resolvedFirstUseDate = string.Empty;
        if (!CanSetMissingCartridgeFirstUseDate())
            return false;

        // The string follows the current culture's short date pattern.
        string firstUseDate = DateTime.Today.ToString("d");
        // A write already sent today under the same cartridge key is reused without sending it
        // again.
        if (HasSentFirstUseDateWrite(firstUseDate))
        {
            resolvedFirstUseDate = firstUseDate;
            return true;
        }

        if (!SendCartridgeFirstUseDate(firstUseDate))
            return false;

        resolvedFirstUseDate = firstUseDate;
        return true;
    }

    bool CanSetMissingCartridgeFirstUseDate()
    {
        if (ConnectionManager.instance == null || !ConnectionManager.instance.isConnected)
            return false;

        // A pack name that QuariraAppManager identifies as the firmware's missing-name value
        // blocks the write.
        if (QuariraAppManager.IsFirmwareMissingCartridgePackName(scentPackName))
            return false;

        // When cartridge presence is known and reports no cartridge, no date is written.
        if (QuariraAppManager.Instance != null &&
            QuariraAppManager.Instance.HasKnownCartridgePresence &&
            !QuariraAppManager.Instance.HasCartridgeInserted)
        {
            return false;
        }

        // At least one identity value is needed to build the write key.
        return !string.IsNullOrWhiteSpace(cartridgeSerial) || !string.IsNullOrWhiteSpace(scentPackName);
    }

    bool HasSentFirstUseDateWrite(string dateStr)
    {
        string cartridgeKey = ResolveCurrentCartridgeFirstUseWriteKey();
        // Both the key and the date must match the last write, so a new day or a different
        // cartridge allows another write.
        return !string.IsNullOrWhiteSpace(cartridgeKey) &&
               string.Equals(lastFirstUseDateWriteCartridgeKey, cartridgeKey, StringComparison.Ordinal) &&
               string.Equals(lastFirstUseDateWriteDate, dateStr, StringComparison.Ordinal);
    }

    bool SendCartridgeFirstUseDate(string dateStr)
    {
        if (ConnectionManager.instance == null || !ConnectionManager.instance.isConnected || string.IsNullOrWhiteSpace(dateStr))
            return false;

        // Tracking is recorded before sending, under the key known at this moment.
        lastFirstUseDateWriteCartridgeKey = ResolveCurrentCartridgeFirstUseWriteKey();
        lastFirstUseDateWriteDate = dateStr;

        byte[] date = Encoding.UTF8.GetBytes(dateStr);
        ConnectionManager.instance.SendData(MessageTypes.CartridgeFirstUseDateSet, -1, date, false);
        return true;
    }

    string ResolveCurrentCartridgeFirstUseWriteKey()
    {
        // The serial is preferred over the pack name: serial ABC gives "serial:ABC"; with no
        // serial, pack P gives "pack:P".
        if (!string.IsNullOrWhiteSpace(cartridgeSerial))
            return "serial:" + cartridgeSerial.Trim();

        if (!string.IsNullOrWhiteSpace(scentPackName))
            return "pack:" + scentPackName.Trim();

        return string.Empty;
    }

    void UpdateFirstUseDateWriteKeyForResolvedCartridge()
    {
        // Moves a recorded write onto the preferred identity. A write recorded under "pack:P"
        // becomes "serial:ABC" once the serial arrives, so HasSentFirstUseDateWrite still matches
        // the same cartridge.
        if (string.IsNullOrWhiteSpace(lastFirstUseDateWriteDate))
            return;

        string cartridgeKey = ResolveCurrentCartridgeFirstUseWriteKey();
        if (!string.IsNullOrWhiteSpace(cartridgeKey))
            lastFirstUseDateWriteCartridgeKey = cartridgeKey;
    }

    public void SetBurstCount(int tube, int bursts)
    {
        ConnectionManager.instance.SendData(MessageTypes.BurstCountSet, tube, new byte[] { (byte)bursts }, false);
    }

    public void GetBurstCount(int i)
    {
        ConnectionManager.instance.SendData(MessageTypes.BurstCountGet, i);
    }

    /// <summary>
    /// isLow and burstCountGood are only set here and never reset here; Init restores
    /// burstCountGood, and InitCoroutine replaces tubeData.
    /// </summary>
    public void SaveLocalBurstCount(int tube, int bursts)
    {
        tubeData[tube].burstCount = bursts;

        if (bursts > BURST_COUNT_WARNING)
        {
            tubeData[tube].isLow = true;
            burstCountGood = false;
        }
    }

    public void SetSMaxT(int tube, int sMaxT)
    {
        SaveLocalSMaxT(tube, sMaxT);
        ConnectionManager.instance.SendData(MessageTypes.SMaxTSet, tube, new byte[] { (byte)sMaxT }, false);
    }

    public void GetSMaxT(int i)
    {
        ConnectionManager.instance.SendData(MessageTypes.SMaxT, i);
    }

    public void SaveLocalSMaxT(int tube, int sMaxT)
    {
        tubeData[tube].sMaxT = sMaxT;
    }

    public void SetFreq(int tube, int freq)
    {
        // Frequency goes out as a three-byte value from ByteHelper, the same width that
        // FREQ_RESPONSE reads back.
        byte[] data = ByteHelper.ConvertIntTo3Bytes(freq);
        ConnectionManager.instance.SendData(MessageTypes.FreqSet, tube, data, false);
    }

    public void GetFreq(int i)
    {
        ConnectionManager.instance.SendData(MessageTypes.Freq, i);
    }

    public void SaveLocalFreq(int tube, int frequency)
    {
        tubeData[tube].frequency = frequency;
    }

    public void SetTMaxT(int tube, int tMaxT)
    {
        SaveLocalTMaxT(tube, tMaxT);
        ConnectionManager.instance.SendData(MessageTypes.TMaxTSet, tube, ByteHelper.ConvertIntTo3Bytes(tMaxT), false);
    }

    public void GetTMaxT(int i)
    {
        ConnectionManager.instance.SendData(MessageTypes.TMaxT, i);
    }

    public void SaveLocalTMaxT(int tube, int tMaxT)
    {
        tubeData[tube].tMaxT = tMaxT;
    }

    public void GetBatteryLevel()
    {
        // Over BLE, at most one poll is outstanding, and none is sent when an advertised percent
        // is already cached; other links send BatteryLevelGet on every call.
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
            return;

        if (manager.IsBleConnected)
        {
            // BLE advertisements are unsolicited: they can populate this cache
            // before init finishes or well after StartUp. Consume whichever exists
            // now, but only keep waiting for a poll response until one arrives.
            if (TryApplyCachedBatteryPercent() || awaitingBleBatteryPollResponse)
                return;

            // Some firmware/adapters do not include battery bytes in every
            // advertisement packet. Send one poll, then the BatteryPercentChanged
            // hook above keeps the UI fed from later advertisements.
            awaitingBleBatteryPollResponse = true;
        }

        manager.SendData(MessageTypes.BatteryLevelGet);
    }

    public void SetBatteryLevel(int level)
    {
        // The protocol byte is on a 0 to 255 scale: 64 gives 0.251, just above the 0.25 warning,
        // while 63 gives 0.247 and turns batteryLevelGood false.
        SetBatteryLevel01(Mathf.Clamp(level, 0, 255) / 255f);
    }

    public void SetBatteryPercent(int percent)
    {
        // An advertised percent of 25 gives 0.25 (good) and 24 gives 0.24 (warning); values
        // outside 0 to 100 are clamped.
        SetBatteryLevel01(Mathf.Clamp(percent, 0, 100) / 100f);
    }

    void SetBatteryLevel01(float level)
    {
        float normalized = Mathf.Clamp01(level);
        // The event fires on the first known value after a clear, even when it equals the stored
        // zero, and after that only when the value moves beyond float tolerance.
        bool changed = !batteryLevelKnown || !Mathf.Approximately(batteryLevel, normalized);

        batteryLevel = normalized;
        batteryLevelKnown = true;
        batteryLevelGood = batteryLevel >= BATTERY_LEVEL_WARNING;

        if (changed)
            OnBatteryLevelChanged?.Invoke(batteryLevel);
    }

    bool ShouldUseProtocolBatteryFallback()
    {
        ConnectionManager manager = ConnectionManager.instance;
        // The protocol battery path is used when no manager exists or the link is not BLE.
        return manager == null || !manager.IsBleConnected;
    }

    bool TryApplyCachedBatteryPercent()
    {
        ConnectionManager manager = ConnectionManager.instance;
        // Reports whether a cached advertised percent was applied, so callers can skip a poll.
        if (manager == null || !manager.HasBatteryPercent)
            return false;

        SetBatteryPercent(manager.LastBatteryPercent);
        return true;
    }

    public void SetDeviceSerial(string name)
    {
        SaveLocalDeviceSerial(name);
        ConnectionManager.instance.SendData(MessageTypes.DeviceSerialNumberSet, -1, name, false);
    }

    public void GetDeviceSerial()
    {
        ConnectionManager.instance.SendData(MessageTypes.DeviceSerialNumberGet);
    }

    public void SaveLocalDeviceSerial(string name)
    {
        deviceSerial = name;
    }

    public void SetCartridgeSerial(string name)
    {
        SaveLocalCartridgeSerial(name);
        ConnectionManager.instance.SendData(MessageTypes.CartridgeSerialNumberSet, -1, name, false);
    }

    public void GetCartridgeName()
    {
        ConnectionManager.instance.SendData(MessageTypes.CartridgeScentPackNameGet);
    }

    public void GetCartridgeFirstUseDate()
    {
        ConnectionManager.instance.SendData(MessageTypes.CartridgeFirstUseDateGet);
    }

    public void GetCartridgeSerial()
    {
        ConnectionManager.instance.SendData(MessageTypes.CartridgeSerialNumberGet);
    }

    public void SaveLocalCartridgeSerial(string name)
    {
        cartridgeSerial = name;
    }

    public void SetCartridgeFillDate(string name)
    {
        SaveLocalCartridgeFillDate(name);

        byte[] date = Encoding.UTF8.GetBytes(name);
        ConnectionManager.instance.SendData(MessageTypes.CartridgeFillDateSet, -1, date, false);
    }

    public void GetCartridgeFillDate()
    {
        ConnectionManager.instance.SendData(MessageTypes.CartridgeFillDateGet);
    }

    public void SaveLocalCartridgeFillDate(string name)
    {
        cartridgeFillDate = name;
    }

    public void GetDeviceName()
    {
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
        {
            Debug.LogWarning("[DeviceStatus] Cannot request device name because ConnectionManager.instance is null.");
            return;
        }

        manager.SendData(MessageTypes.DeviceNameGet);
    }

    public void SetDeviceName(string name)
    {
        // Blank names are ignored. Other names are trimmed and cut to MAX_DEVICE_NAME_LENGTH
        // characters, so "  Kitchen1 " becomes "Kitche".
        if (string.IsNullOrWhiteSpace(name))
            return;

        string normalized = name.Trim();
        if (normalized.Length > MAX_DEVICE_NAME_LENGTH)
            normalized = normalized.Substring(0, MAX_DEVICE_NAME_LENGTH);

        deviceName = normalized;
        // The local name and listeners update before the send, so they change even when no manager
        // exists to send through.
        OnDeviceNameChanged?.Invoke(deviceName);

        byte[] nameBytes = Encoding.UTF8.GetBytes(deviceName);
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
        {
            Debug.LogWarning("[DeviceStatus] Cannot send device name because ConnectionManager.instance is null.");
            return;
        }

        manager.SendData(MessageTypes.DeviceNameSet, -1, nameBytes, false);
    }

    public void SetDeviceVersion(string name)
    {
        SaveLocalDeviceVersion(name);
        ConnectionManager.instance.SendData(MessageTypes.DeviceVersionSet, -1, name, false);
    }

    public void GetDeviceVersion()
    {
        ConnectionManager.instance.SendData(MessageTypes.DeviceVersion);
    }

    public void SaveLocalDeviceVersion(string name)
    {
        deviceVersion = name;
    }

    public void GetFirmwareVersion()
    {
        ConnectionManager.instance.SendData(MessageTypes.FirmwareVersionGet);
    }

    public void SaveLocalFirmwareVersion(string name)
    {
        firmwareVersion = name;
    }

    public void GetDeviceUpdate()
    {
        ConnectionManager.instance.SendData(MessageTypes.GetUpdateStatus);
    }

    public void SetDeviceUpdate(bool name)
    {
        deviceUpdate = name;
    }

    public void GetScentPackName()
    {
        ConnectionManager.instance.SendData(MessageTypes.CartridgeScentPackNameGet);
    }

    /// <summary>
    /// Stores the name only; cache and identity updates are left to callers, as the response
    /// handler does after calling this.
    /// </summary>
    public void SetScentPackName(string str)
    {
        scentPackName = str;
    }

    public void GetDeviceState()
    {
        ConnectionManager.instance.SendData(MessageTypes.DeviceState);
    }

    public void SendAppTypeToDevice()
    {
        if (ConnectionManager.instance == null || !ConnectionManager.instance.isConnected)
            return;

        QuariraAppDeviceSettingsProtocol.SetAppType(internalApp, true);
    }

    public void SetDeviceState(int i)
    {
    }

}
