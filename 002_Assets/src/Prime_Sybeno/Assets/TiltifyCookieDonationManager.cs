/*
 * Turns donation events from a WebSocket relay into odor commands, or into a test sound, inside a
 * Unity component. A background task connects, reads whole text frames and passes them, along with
 * its state changes, through lock-guarded queues. Update drains those queues, so parsing,
 * filtering and firing all run on the main thread. Each message is checked as a control message,
 * parsed into a donation, filtered by campaign, duplicate key and minimum amount, then fired at
 * once or queued behind a pacing gap. Settings come from serialized fields, optionally overridden
 * by a JSON config file at Awake, while the device token and machine ID are kept in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;

/// <summary>
/// Connects to the Quarira relay, listens for Tiltify donation events and fires the Cookie odor
/// for each qualifying donation, pacing triggers when needed.
/// </summary>
[DisallowMultipleComponent]
public class TiltifyCookieDonationManager : MonoBehaviour
{
    private const string DefaultRelayWebSocketUrl = "wss://relay.example/ws";
    private const string DefaultCampaignId = "YOUR_TILTIFY_CAMPAIGN_ID";
    private const string DefaultRelayToken = "";
    private const string DefaultDeviceToken = "";
    /// <summary>
    /// PlayerPrefs keys for the stored machine ID and device token. Changing either orphans the
    /// stored value, so a fresh machine ID is generated and the saved token is no longer found.
    /// </summary>
    private const string MachineIdPrefsKey = "quarira_tiltify_cookie_machine_id";
    private const string DeviceTokenPrefsKey = "quarira_tiltify_cookie_device_token";
    private const int DefaultReceiveBufferBytes = 8192;
    /// <summary>
    /// File name searched for in every candidate folder when configFileName is blank. The directory
    /// name below is only appended under the Documents folder, not under the executable or
    /// persistent-data folders.
    /// </summary>
    private const string DefaultConfigFileName = "quarira-relay-config.json";
    private const string DefaultConfigDirectoryName = "Quarira";

    /// <summary>
    /// Outcome of one fire attempt, and it decides what callers do next. Dispatched and
    /// PermanentFailure end the donation, ConnectionUnavailable skips it, and DeviceNotReady keeps
    /// it, or puts it, in the pending queue for a retry.
    /// </summary>
    private enum CookieFireResult
    {
        Dispatched,
        ConnectionUnavailable,
        DeviceNotReady,
        PermanentFailure
    }

    /// <summary>
    /// Chooses the relay query string. The shared mode sends token plus campaignIds, while
    /// device-token mode sends deviceToken and adds campaignIds only when
    /// limitDeviceTokenToCampaignId is set. It also feeds ShouldRequireCampaignMatch.
    /// </summary>
    private enum RelayAuthenticationMode
    {
        SharedTokenAndCampaign,
        DeviceToken
    }

    /// <summary>
    /// Shown in the Inspector through connectionState. Only main-thread code writes it: public
    /// calls, Update-drained actions and the helpers they call.
    /// </summary>
    private enum RelayConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        WaitingToReconnect,
        Error
    }

    [Header("Relay")]
    [SerializeField] private RelayAuthenticationMode authenticationMode = RelayAuthenticationMode.SharedTokenAndCampaign;
    /// <summary>
    /// When false in device-token mode, the URL carries no campaign list, and incoming donations
    /// skip the campaign check even if requireCampaignMatch is on.
    /// </summary>
    [SerializeField] private bool limitDeviceTokenToCampaignId = false;

    [Header("Feature")]
    [SerializeField] private bool autoConnectOnEnable = true;
    [SerializeField] private bool reconnectEnabled = true;
    /// <summary>
    /// Base delay for the first reconnect. Each later attempt multiplies it by 1.5, up to
    /// maxReconnectDelaySeconds, and OnValidate keeps that cap at or above this base.
    /// </summary>
    [SerializeField, Min(0.5f)] private float reconnectDelaySeconds = 3f;
    [SerializeField, Min(1f)] private float maxReconnectDelaySeconds = 30f;
    [SerializeField] private bool ignoreDuplicateDonationIds = true;
    /// <summary>
    /// Size of the first-in, first-out memory of handled donation keys. Once it is exceeded the
    /// oldest key is evicted, and a resend of that donation would be treated as new.
    /// </summary>
    [SerializeField, Min(1)] private int maxRememberedDonationIds = 256;

    [Header("Cookie")]
    [SerializeField] private OdorCatalogDatabase odorCatalogDatabase;
    /// <summary>
    /// When assigned, this asset is used for every fire and the catalog lookup by cookieOdorKey is
    /// skipped.
    /// </summary>
    [SerializeField] private OdorAsset cookieOdorAssetOverride;

    [SerializeField] private string relayWebSocketUrl = DefaultRelayWebSocketUrl;
    [SerializeField] private string relayToken = DefaultRelayToken;
    [SerializeField] private string deviceToken = DefaultDeviceToken;
    /// <summary>
    /// The whole campaign list lives in this one string. GetConfiguredCampaignIds splits it on
    /// commas, semicolons and line breaks every time it is needed, and loading a config file
    /// rewrites it comma-joined.
    /// </summary>
    [Tooltip("Comma, semicolon, or newline separated Tiltify campaign/event IDs. One ID is fine.")]
    [SerializeField] private string campaignId = DefaultCampaignId;
    /// <summary>
    /// Sent as machineId on every connect. When blank, EnsureMachineId reuses the PlayerPrefs value
    /// or creates a new random one, and saves it only if generateAndPersistMachineId is true.
    /// </summary>
    [SerializeField] private string machineId = string.Empty;
    [SerializeField] private bool generateAndPersistMachineId = true;
    /// <summary>
    /// Zero leaves the ClientWebSocket keep-alive at its default instead of setting it.
    /// </summary>
    [SerializeField, Min(0f)] private float keepAliveIntervalSeconds = 20f;
    /// <summary>
    /// Size of the one reusable receive buffer. Larger messages still arrive whole, because
    /// fragments are appended to a MemoryStream until EndOfMessage.
    /// </summary>
    [SerializeField, Min(256)] private int receiveBufferBytes = DefaultReceiveBufferBytes;

    [SerializeField] private string cookieOdorKey = "Sweet";
    /// <summary>
    /// Passed unchanged to PlayOdor. Values loaded from the config file are clamped to 0–255.
    /// </summary>
    [SerializeField, Range(0f, 255f)] private float cookieIntensity = 255f;
    /// <summary>
    /// Compared with the parsed amount without any currency conversion. Zero lets every donation
    /// through, even one with no parseable amount.
    /// </summary>
    [SerializeField, Min(0f)] private float minimumDonationAmountUsd = 5f;
    /// <summary>
    /// Only enforced when ShouldRequireCampaignMatch agrees and the donation carries a campaign ID.
    /// Donations without one pass regardless.
    /// </summary>
    [SerializeField] private bool requireCampaignMatch = true;

    [Header("No-Device Test Audio")]
    [Tooltip("When enabled, donation events play the configured sound instead of sending Cookie odor commands. This bypasses device connection/readiness checks.")]
    [SerializeField] private bool playDonationSoundInsteadOfOdor = false;
    [SerializeField] private AudioClip donationSoundClip;
    [SerializeField, Range(0f, 1f)] private float donationSoundVolume = 1f;

    [Header("Trigger Pacing")]
    [SerializeField] private bool queueDonationTriggers = true;
    /// <summary>
    /// Gap started after each successful fire through nextCookieFireRealtime. For example, a fire
    /// at realtime 10.0 with a gap of 2 allows the next queued trigger at 12.0.
    /// </summary>
    [SerializeField, Min(0f)] private float minimumSecondsBetweenCookieFires = 2f;
    /// <summary>
    /// When the queue already holds this many triggers, a new one is dropped and its key is
    /// remembered, so a resend also counts as a duplicate.
    /// </summary>
    [SerializeField, Min(1)] private int maxQueuedDonationTriggers = 20;
    /// <summary>
    /// Wait before retrying after DeviceNotReady. FireDonationTriggerNow also floors it at 0.1
    /// seconds.
    /// </summary>
    [SerializeField, Min(0.1f)] private float deviceReadyRetrySeconds = 0.5f;
    /// <summary>
    /// Measured from enqueue time and checked only for the trigger at the head. Triggers behind it
    /// are judged only once they reach the front, using their own original enqueue time.
    /// </summary>
    [SerializeField, Min(1f)] private float queuedDonationTriggerTimeoutSeconds = 60f;

    [Header("Config File")]
    [SerializeField] private bool ensureConfigDirectoryOnAwake = true;
    [SerializeField] private bool loadConfigFileOnAwake = true;
    [SerializeField] private bool createConfigTemplateIfMissing = true;
    /// <summary>
    /// Treated as a folder when it exists as one or has no file extension, and the config file name
    /// is then appended. Otherwise it is used as the file path itself, and it is always searched
    /// first.
    /// </summary>
    [Tooltip("Optional full file path or directory. Empty searches Documents/Quarira, the executable folder, and Unity persistent data.")]
    [SerializeField] private string configFilePathOverride = string.Empty;
    [SerializeField] private string configFileName = DefaultConfigFileName;

    [Header("Debug")]
    [SerializeField] private bool verboseLogs = true;
    /// <summary>
    /// Inspector diagnostics. Background code never writes them directly; it posts lambdas that
    /// Update runs, so they change only on the main thread. lastError is reused in log text.
    /// </summary>
    [SerializeField] private RelayConnectionState connectionState = RelayConnectionState.Disconnected;
    [SerializeField] private string lastError = string.Empty;
    [SerializeField] private string lastConfigPath = string.Empty;
    [SerializeField] private string lastConfigDirectory = string.Empty;
    [SerializeField] private string lastConfigLoadedAt = string.Empty;
    [SerializeField] private string lastConfigStatus = string.Empty;
    [SerializeField] private string lastConnectedAt = string.Empty;
    [SerializeField] private string lastMessageAt = string.Empty;
    [SerializeField] private string lastDonationId = string.Empty;
    [SerializeField] private string lastDonationAmount = string.Empty;
    [SerializeField] private string lastDonationDisplayName = string.Empty;
    [SerializeField] private string lastRelayAuthMode = string.Empty;
    [SerializeField] private string lastRelayDeviceId = string.Empty;
    [SerializeField] private string lastRelaySubscriptions = string.Empty;
    [SerializeField] private int webSocketConnectAttempts;
    [SerializeField] private int webSocketReconnectsScheduled;
    [SerializeField] private int webSocketCloses;
    [SerializeField] private int webSocketErrors;
    [SerializeField] private string lastWebSocketState = string.Empty;
    [SerializeField] private string lastWebSocketCloseAt = string.Empty;
    [SerializeField] private string lastWebSocketCloseStatus = string.Empty;
    [SerializeField] private string lastWebSocketCloseDescription = string.Empty;
    [SerializeField] private string lastWebSocketErrorAt = string.Empty;
    [SerializeField] private string lastWebSocketError = string.Empty;
    [SerializeField] private string lastReconnectScheduledAt = string.Empty;
    [SerializeField] private int messagesReceived;
    [SerializeField] private int donationsReceived;
    [SerializeField] private int duplicateDonationsIgnored;
    [SerializeField] private int belowMinimumDonationsIgnored;
    /// <summary>
    /// Mirrors pendingDonationTriggers.Count for the Inspector and is refreshed every frame in
    /// ProcessPendingDonationTriggers.
    /// </summary>
    [SerializeField] private int queuedDonationTriggers;
    [SerializeField] private int droppedDonationTriggers;
    [SerializeField] private int deviceNotReadyDeferrals;
    [SerializeField] private int deviceUnavailableDonationSkips;
    [SerializeField] private int timedOutDonationTriggers;
    [SerializeField] private int cookieFireSuccessCount;
    [SerializeField] private int cookieFireFailureCount;

    /// <summary>
    /// Reads activeSocket under socketLock because the background task sets and clears it. It is
    /// true only while that socket reports Open, so it stays false during the handshake and after a
    /// close.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            ClientWebSocket socket;
            lock (socketLock)
            {
                socket = activeSocket;
            }
            return socket != null && socket.State == WebSocketState.Open;
        }
    }

    /// <summary>
    /// Can lag the real socket by a frame, because background state changes wait in the main-thread
    /// queue until Update.
    /// </summary>
    public string ConnectionStateName => connectionState.ToString();

    /// <summary>
    /// Guards both mainThreadActions and relayMessages, which the background receive task fills and
    /// Update empties.
    /// </summary>
    private readonly object queueLock = new object();
    private readonly Queue<Action> mainThreadActions = new Queue<Action>();
    private readonly Queue<string> relayMessages = new Queue<string>();
    /// <summary>
    /// The pending triggers and their dedupe keys move together: each enqueue adds the key, and
    /// each dequeue or clear removes it. This lets IsDuplicateDonation reject a resend that is
    /// still waiting. Both are touched only on the main thread.
    /// </summary>
    private readonly Queue<PendingDonationTrigger> pendingDonationTriggers = new Queue<PendingDonationTrigger>();
    private readonly HashSet<string> pendingDonationTriggerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bounded memory of handled keys. The set answers lookups, and the queue keeps insertion order
    /// so the oldest key can be evicted.
    /// </summary>
    private readonly HashSet<string> rememberedDonationIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> rememberedDonationOrder = new Queue<string>();
    /// <summary>
    /// Guards only the activeSocket reference; calls on the socket itself are made without the
    /// lock.
    /// </summary>
    private readonly object socketLock = new object();
    private ClientWebSocket activeSocket;
    /// <summary>
    /// A new source is made for each connection attempt. Cancelling it stops the connect or receive
    /// that is in progress.
    /// </summary>
    private CancellationTokenSource connectionCancellation;
    /// <summary>
    /// shouldStayConnected records whether the component wants a connection: Connect sets it,
    /// Disconnect clears it, and every reconnect checks it. isConnectionAttemptRunning stays true
    /// from BeginConnectionAttempt until the task's finally action runs on the main thread, which
    /// blocks overlapping attempts.
    /// </summary>
    private bool shouldStayConnected;
    private bool isConnectionAttemptRunning;
    private int reconnectAttemptCount;
    /// <summary>
    /// -1 means no time is set, so no reconnect is pending and no pacing gap applies. Both fields
    /// are compared with Time.realtimeSinceStartup, so timeScale does not affect them.
    /// </summary>
    private float nextReconnectRealtime = -1f;
    private float nextCookieFireRealtime = -1f;

    /// <summary>
    /// Flat string view of one relay message. TryParseDonation fills it from whichever of many JSON
    /// paths is present, and amount stays text until the minimum check parses it.
    /// </summary>
    private struct TiltifyDonation
    {
        public string eventType;
        public string campaignId;
        public string donationId;
        public string eventId;
        public string amount;
        public string currency;
        public string displayName;
        public string message;
        public string receivedAt;

        /// <summary>
        /// Prefers donationId and falls back to eventId. An empty key turns off duplicate
        /// detection, pending tracking and remembering for that donation.
        /// </summary>
        public string DedupeKey => !string.IsNullOrWhiteSpace(donationId)
            ? donationId.Trim()
            : !string.IsNullOrWhiteSpace(eventId) ? eventId.Trim() : string.Empty;
    }

    /// <summary>
    /// A queued donation plus the realtime it was enqueued; the head-of-queue timeout measures from
    /// that time. A DeviceNotReady retry keeps the original time.
    /// </summary>
    private struct PendingDonationTrigger
    {
        public TiltifyDonation donation;
        public float enqueuedRealtime;

        public PendingDonationTrigger(TiltifyDonation donation, float enqueuedRealtime)
        {
            this.donation = donation;
            this.enqueuedRealtime = enqueuedRealtime;
        }
    }

    /// <summary>
    /// The config directory and file run first, so values they set, such as the device token and
    /// campaign IDs, are in place before the odor catalog search and the machine-ID and token
    /// fallbacks.
    /// </summary>
    private void Awake()
    {
        EnsureConfigDirectoryOnAwakeIfNeeded();
        LoadConfigFileOnAwakeIfNeeded();
        ResolveOdorCatalog();
        EnsureMachineId();
        LoadPersistedDeviceTokenIfNeeded();
    }

    /// <summary>
    /// Runs on Inspector edits. It mirrors the Min attributes, keeps the reconnect cap at or above
    /// the base delay and restores a blank file name. Values from the config file are clamped
    /// separately in ApplyRelayConfig.
    /// </summary>
    private void OnValidate()
    {
        reconnectDelaySeconds = Mathf.Max(0.5f, reconnectDelaySeconds);
        maxReconnectDelaySeconds = Mathf.Max(reconnectDelaySeconds, maxReconnectDelaySeconds);
        maxRememberedDonationIds = Mathf.Max(1, maxRememberedDonationIds);
        maxQueuedDonationTriggers = Mathf.Max(1, maxQueuedDonationTriggers);
        deviceReadyRetrySeconds = Mathf.Max(0.1f, deviceReadyRetrySeconds);
        queuedDonationTriggerTimeoutSeconds = Mathf.Max(1f, queuedDonationTriggerTimeoutSeconds);
        receiveBufferBytes = Mathf.Max(256, receiveBufferBytes);
        donationSoundVolume = Mathf.Clamp01(donationSoundVolume);
        if (string.IsNullOrWhiteSpace(configFileName))
        {
            configFileName = DefaultConfigFileName;
        }
    }

    /// <summary>
    /// Unity calls this after Awake and again on each re-enable. The machine ID and device token
    /// fallbacks run before the optional auto-connect.
    /// </summary>
    private void OnEnable()
    {
        EnsureMachineId();
        LoadPersistedDeviceTokenIfNeeded();
        if (autoConnectOnEnable)
        {
            ConnectToRelay();
        }
    }

    /// <summary>
    /// Both OnDisable and OnDestroy disconnect. A second call finds no cancellation source, because
    /// the first one set it to null.
    /// </summary>
    private void OnDisable()
    {
        DisconnectFromRelay();
    }

    private void OnDestroy()
    {
        DisconnectFromRelay();
    }

    /// <summary>
    /// Queued background state changes run first, then relay messages, then paced fires, then the
    /// reconnect check. A connect or close reported this frame is therefore visible to the later
    /// steps.
    /// </summary>
    private void Update()
    {
        DrainMainThreadActions();
        DrainRelayMessages();
        ProcessPendingDonationTriggers();
        TryReconnectIfNeeded();
    }

    [ContextMenu("Connect To Tiltify Relay")]
    public void ConnectToRelay()
    {
        // Set before the early return, so a call during a running attempt still records that the
        // connection is wanted and clears any pending reconnect time.
        shouldStayConnected = true;
        nextReconnectRealtime = -1f;

        if (IsConnected || isConnectionAttemptRunning)
        {
            return;
        }

        BeginConnectionAttempt();
    }

    [ContextMenu("Disconnect From Tiltify Relay")]
    public void DisconnectFromRelay()
    {
        shouldStayConnected = false;
        nextReconnectRealtime = -1f;
        reconnectAttemptCount = 0;

        // The source is detached before cancelling. Cancelling makes the pending ConnectAsync or
        // ReceiveAsync throw OperationCanceledException; the task swallows it, and its finally
        // block then queues the cleanup.
        CancellationTokenSource cancellation = connectionCancellation;
        connectionCancellation = null;
        if (cancellation != null)
        {
            try
            {
                cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        ClientWebSocket socket;
        lock (socketLock)
        {
            socket = activeSocket;
        }

        // The close handshake runs in the background and is not awaited; CloseSocketAsync ignores
        // its errors.
        if (socket != null)
        {
            _ = CloseSocketAsync(socket);
        }

        // The task's finally action still arrives later through the queue. Because
        // shouldStayConnected is false by then, it leaves the state Disconnected instead of
        // scheduling a reconnect.
        connectionState = RelayConnectionState.Disconnected;
    }

    [ContextMenu("Use Device Token Mode")]
    public void UseDeviceTokenMode()
    {
        authenticationMode = RelayAuthenticationMode.DeviceToken;
        limitDeviceTokenToCampaignId = false;
        SaveDeviceTokenToPlayerPrefs();
    }

    [ContextMenu("Use Classic Relay Mode")]
    public void UseClassicRelayMode()
    {
        authenticationMode = RelayAuthenticationMode.SharedTokenAndCampaign;
    }

    [ContextMenu("Save Device Token To PlayerPrefs")]
    public void SaveDeviceTokenToPlayerPrefs()
    {
        if (string.IsNullOrWhiteSpace(deviceToken))
        {
            return;
        }

        PlayerPrefs.SetString(DeviceTokenPrefsKey, deviceToken.Trim());
        PlayerPrefs.Save();
    }

    [ContextMenu("Load Device Token From PlayerPrefs")]
    public void LoadDeviceTokenFromPlayerPrefs()
    {
        string savedToken = PlayerPrefs.GetString(DeviceTokenPrefsKey, string.Empty);
        if (!string.IsNullOrWhiteSpace(savedToken))
        {
            deviceToken = savedToken.Trim();
        }
    }

    [ContextMenu("Clear Saved Device Token")]
    public void ClearSavedDeviceToken()
    {
        PlayerPrefs.DeleteKey(DeviceTokenPrefsKey);
        PlayerPrefs.Save();
    }

    [ContextMenu("Clear Queued Donation Triggers")]
    public void ClearQueuedDonationTriggers()
    {
        pendingDonationTriggers.Clear();
        pendingDonationTriggerIds.Clear();
        queuedDonationTriggers = 0;
        nextCookieFireRealtime = -1f;
    }

    [ContextMenu("Load Relay Config File")]
    public void LoadRelayConfigFile()
    {
        if (TryLoadRelayConfigFile(out string status))
        {
            Log(status);
        }
        else
        {
            Debug.LogWarning($"[TiltifyCookieDonationManager] {status}", this);
        }
    }

    [ContextMenu("Write Relay Config Template")]
    public void WriteRelayConfigTemplate()
    {
        if (TryWriteConfigTemplate(GetDefaultTemplateConfigPath(), out string status))
        {
            Log(status);
        }
        else
        {
            Debug.LogWarning($"[TiltifyCookieDonationManager] {status}", this);
        }
    }

    [ContextMenu("Create Relay Config Directory")]
    public void CreateRelayConfigDirectory()
    {
        if (TryEnsureConfigDirectory(GetDefaultTemplateConfigPath(), out string status))
        {
            Log(status);
        }
        else
        {
            Debug.LogWarning($"[TiltifyCookieDonationManager] {status}", this);
        }
    }

    [ContextMenu("Simulate Donation Event")]
    public void SimulateDonationEvent()
    {
        string json = "{" +
                      "\"version\":1," +
                      "\"source\":\"tiltify\"," +
                      "\"eventType\":\"donation.updated\"," +
                      $"\"campaignId\":\"{GetPrimaryCampaignId()}\"," +
                      "\"eventId\":\"simulated:" + Guid.NewGuid().ToString("N") + "\"," +
                      "\"donation\":{" +
                      "\"id\":\"simulated-" + Guid.NewGuid().ToString("N") + "\"," +
                      "\"amount\":18.56," +
                      "\"currency\":\"USD\"," +
                      "\"displayName\":\"Anonymous\"" +
                      "}," +
                      "\"receivedAt\":\"" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\"" +
                      "}";

        HandleRelayMessage(json);
    }

    /// <summary>
    /// On a missing or unreadable file it records the status and, if enabled, writes a template to
    /// the Documents path. A template never overwrites an existing file, so an unreadable file
    /// there stays as it is, and the new template is not loaded back in this run.
    /// </summary>
    private void LoadConfigFileOnAwakeIfNeeded()
    {
        if (!loadConfigFileOnAwake)
        {
            return;
        }

        if (TryLoadRelayConfigFile(out string status))
        {
            Log(status);
            return;
        }

        lastConfigStatus = status;
        if (createConfigTemplateIfMissing)
        {
            TryWriteConfigTemplate(GetDefaultTemplateConfigPath(), out string templateStatus);
            // Joins both results, for example the "No … found." text followed by "Wrote relay
            // config template to …".
            lastConfigStatus = string.IsNullOrWhiteSpace(status) ? templateStatus : status + " " + templateStatus;
        }
    }

    /// <summary>
    /// A failure is always logged as a warning. Success is logged only when verboseLogs is on.
    /// </summary>
    private void EnsureConfigDirectoryOnAwakeIfNeeded()
    {
        if (!ensureConfigDirectoryOnAwake)
        {
            return;
        }

        if (!TryEnsureConfigDirectory(GetDefaultTemplateConfigPath(), out string status))
        {
            lastConfigStatus = status;
            Debug.LogWarning($"[TiltifyCookieDonationManager] {status}", this);
        }
        else if (verboseLogs)
        {
            Log(status);
        }
    }

    /// <summary>
    /// Uses the first candidate path that exists, so a file in Documents hides one in the
    /// executable folder. A JSON error is caught and reported with its path, and because parsing
    /// finishes before ApplyRelayConfig runs, nothing is applied in that case.
    /// </summary>
    private bool TryLoadRelayConfigFile(out string status)
    {
        status = string.Empty;
        if (!TryFindExistingConfigPath(out string configPath))
        {
            status = $"No {GetConfigFileName()} found. Checked Documents/Quarira, the executable folder, and persistent data.";
            return false;
        }

        try
        {
            JObject root = JObject.Parse(File.ReadAllText(configPath, Encoding.UTF8));
            ApplyRelayConfig(root);
            lastConfigPath = configPath;
            lastConfigLoadedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            lastConfigStatus = "Loaded relay config from " + configPath + ".";
            status = lastConfigStatus;
            return true;
        }
        catch (Exception e)
        {
            lastConfigPath = configPath;
            lastConfigStatus = "Failed to load relay config from " + configPath + ": " + e.Message;
            status = lastConfigStatus;
            return false;
        }
    }

    /// <summary>
    /// Each setting accepts several key names, tried in order. Only non-blank values replace the
    /// current field, so a missing or empty key keeps the Inspector value.
    /// </summary>
    private void ApplyRelayConfig(JObject root)
    {
        string configuredUrl = FirstString(root, "relayWebSocketUrl", "webSocketUrl", "wsUrl");
        if (!string.IsNullOrWhiteSpace(configuredUrl))
        {
            relayWebSocketUrl = configuredUrl.Trim();
        }

        string configuredMode = FirstString(root, "authenticationMode", "authMode");
        if (!string.IsNullOrWhiteSpace(configuredMode))
        {
            // Any value containing "device" in any case, such as "DeviceToken", selects
            // device-token mode; every other non-blank value selects the shared mode.
            authenticationMode = configuredMode.IndexOf("device", StringComparison.OrdinalIgnoreCase) >= 0
                ? RelayAuthenticationMode.DeviceToken
                : RelayAuthenticationMode.SharedTokenAndCampaign;
        }

        string configuredToken = FirstString(root, "relayToken", "clientToken", "token");
        if (!string.IsNullOrWhiteSpace(configuredToken))
        {
            relayToken = configuredToken.Trim();
        }

        string configuredDeviceToken = FirstString(root, "deviceToken");
        if (!string.IsNullOrWhiteSpace(configuredDeviceToken))
        {
            deviceToken = configuredDeviceToken.Trim();
            // A token from the file is also written to PlayerPrefs, so it stays available even
            // after the file is removed.
            SaveDeviceTokenToPlayerPrefs();
        }

        // Every campaign key and subscription entry is merged, de-duplicated and stored
        // comma-joined. For example, campaignIds ["a","b"] plus campaignId "b;c" becomes "a,b,c".
        List<string> campaignIds = GetCampaignIdsFromConfig(root);
        if (campaignIds.Count > 0)
        {
            campaignId = string.Join(",", campaignIds);
        }

        string configuredOdorKey = FirstString(root, "odorKey", "cookieOdorKey");
        if (!string.IsNullOrWhiteSpace(configuredOdorKey))
        {
            cookieOdorKey = configuredOdorKey.Trim();
        }

        // Values are read as text, so both JSON numbers and quoted strings work. TokenToString
        // writes numbers in the invariant culture, and TryParseFloat tries that culture first.
        if (TryParseFloat(FirstString(root, "minimumDonationAmountUsd", "minimumAmountUsd", "minimumDonationAmount"), out float configuredMinimum))
        {
            minimumDonationAmountUsd = Mathf.Max(0f, configuredMinimum);
        }

        if (TryParseFloat(FirstString(root, "cookieIntensity", "odorIntensity", "intensity"), out float configuredIntensity))
        {
            cookieIntensity = Mathf.Clamp(configuredIntensity, 0f, 255f);
        }

        // bool.TryParse accepts "true" or "false" in any case. A JSON boolean works because
        // TokenToString renders it as "True" or "False".
        if (TryReadBool(root, out bool configuredRequireCampaignMatch, "requireCampaignMatch"))
        {
            requireCampaignMatch = configuredRequireCampaignMatch;
        }
    }

    /// <summary>
    /// The order of these appends sets the order of the final list, and so which ID
    /// GetPrimaryCampaignId returns: campaignIds, then campaignId, factIds, factId, and finally
    /// subscriptions.
    /// </summary>
    private List<string> GetCampaignIdsFromConfig(JObject root)
    {
        List<string> ids = new List<string>();
        AppendConfigIds(ids, root.SelectToken("campaignIds"));
        AppendConfigIds(ids, root.SelectToken("campaignId"));
        AppendConfigIds(ids, root.SelectToken("factIds"));
        AppendConfigIds(ids, root.SelectToken("factId"));
        AppendConfigSubscriptionIds(ids, root.SelectToken("subscriptions"));
        return UniqueStrings(ids);
    }

    /// <summary>
    /// Recurses into arrays, so nested arrays are flattened. A scalar is split on separators that
    /// include spaces and tabs, so "a b" gives two IDs. Objects give nothing, because TokenToString
    /// returns empty for them.
    /// </summary>
    private void AppendConfigIds(List<string> ids, JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return;
        }

        if (token.Type == JTokenType.Array)
        {
            foreach (JToken child in token.Children())
            {
                AppendConfigIds(ids, child);
            }
            return;
        }

        string value = TokenToString(token);
        foreach (string id in SplitConfigIdList(value))
        {
            ids.Add(id);
        }
    }

    /// <summary>
    /// Reads subscriptions only when they form an array. Entries whose provider or source names
    /// another service are skipped, entries without a provider are kept, and non-object entries are
    /// handled like plain IDs.
    /// </summary>
    private void AppendConfigSubscriptionIds(List<string> ids, JToken token)
    {
        if (token == null || token.Type != JTokenType.Array)
        {
            return;
        }

        foreach (JToken child in token.Children())
        {
            if (child.Type != JTokenType.Object)
            {
                AppendConfigIds(ids, child);
                continue;
            }

            JObject subscription = (JObject)child;
            string provider = FirstString(subscription, "provider", "source");
            if (!string.IsNullOrWhiteSpace(provider) && !string.Equals(provider.Trim(), "tiltify", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string id = FirstString(subscription, "id", "factId", "campaignId", "externalCampaignId");
            foreach (string parsedId in SplitConfigIdList(id))
            {
                ids.Add(parsedId);
            }
        }
    }

    private List<string> SplitConfigIdList(string value)
    {
        List<string> ids = new List<string>();
        if (string.IsNullOrWhiteSpace(value))
        {
            return ids;
        }

        // This splitter also breaks on spaces and tabs, while GetConfiguredCampaignIds splits only
        // on commas, semicolons and line breaks. IDs taken from the file therefore never contain
        // spaces.
        string[] parts = value.Split(new[] { ',', ';', '\n', '\r', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            string trimmed = part.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                ids.Add(trimmed);
            }
        }

        return ids;
    }

    /// <summary>
    /// Case-insensitive and order-preserving, and the first spelling seen is kept. For example,
    /// "ABC" followed by "abc" gives just "ABC".
    /// </summary>
    private List<string> UniqueStrings(List<string> values)
    {
        List<string> unique = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string value in values)
        {
            string trimmed = value?.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed) && seen.Add(trimmed))
            {
                unique.Add(trimmed);
            }
        }

        return unique;
    }

    private bool TryFindExistingConfigPath(out string configPath)
    {
        foreach (string candidate in GetConfigCandidatePaths())
        {
            if (File.Exists(candidate))
            {
                configPath = candidate;
                return true;
            }
        }

        configPath = string.Empty;
        return false;
    }

    /// <summary>
    /// Drops blank and repeated paths, compared case-insensitively, while keeping their order, as
    /// when the override points at the Documents file. The sequence is lazy, so File.Exists is
    /// checked only up to the first hit.
    /// </summary>
    private IEnumerable<string> GetConfigCandidatePaths()
    {
        HashSet<string> yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string candidate in BuildConfigCandidatePaths())
        {
            if (!string.IsNullOrWhiteSpace(candidate) && yielded.Add(candidate))
            {
                yield return candidate;
            }
        }
    }

    private IEnumerable<string> BuildConfigCandidatePaths()
    {
        if (!string.IsNullOrWhiteSpace(configFilePathOverride))
        {
            string overridePath = configFilePathOverride.Trim();
            // A path such as "C:/cfg", with no extension, is treated as a folder even if it does
            // not exist yet, while "C:/cfg/relay.json" is used as the file itself.
            if (Directory.Exists(overridePath) || !Path.HasExtension(overridePath))
            {
                yield return Path.Combine(overridePath, GetConfigFileName());
            }
            else
            {
                yield return overridePath;
            }
        }

        yield return GetDocumentsConfigPath();

        string executableDirectory = GetExecutableDirectory();
        if (!string.IsNullOrWhiteSpace(executableDirectory))
        {
            yield return Path.Combine(executableDirectory, GetConfigFileName());
        }

        if (!string.IsNullOrWhiteSpace(Application.persistentDataPath))
        {
            yield return Path.Combine(Application.persistentDataPath, GetConfigFileName());
        }
    }

    private string GetConfigFileName()
    {
        return string.IsNullOrWhiteSpace(configFileName) ? DefaultConfigFileName : configFileName.Trim();
    }

    private string GetDefaultTemplateConfigPath()
    {
        return GetDocumentsConfigPath();
    }

    /// <summary>
    /// Falls back to the persistent data folder, without the extra subfolder, when the OS reports
    /// no Documents folder.
    /// </summary>
    private string GetDocumentsConfigPath()
    {
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrWhiteSpace(documents))
        {
            return Path.Combine(Application.persistentDataPath, GetConfigFileName());
        }

        return Path.Combine(documents, DefaultConfigDirectoryName, GetConfigFileName());
    }

    /// <summary>
    /// Takes the parent of Application.dataPath. Any exception gives an empty string, and the
    /// caller then leaves this candidate out.
    /// </summary>
    private string GetExecutableDirectory()
    {
        try
        {
            string dataDirectory = Application.dataPath;
            if (string.IsNullOrWhiteSpace(dataDirectory))
            {
                return string.Empty;
            }

            return Directory.GetParent(dataDirectory)?.FullName ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// An existing file counts as success, so repeated Awake runs never rewrite it. The template is
    /// built from the current fields, including relayToken, but the device token is not written.
    /// </summary>
    private bool TryWriteConfigTemplate(string path, out string status)
    {
        status = string.Empty;
        try
        {
            if (File.Exists(path))
            {
                status = "Relay config template already exists at " + path + ".";
                return true;
            }

            if (!TryEnsureConfigDirectory(path, out status))
            {
                return false;
            }

            JObject template = new JObject
            {
                ["version"] = 1,
                ["relayWebSocketUrl"] = relayWebSocketUrl,
                ["authenticationMode"] = authenticationMode.ToString(),
                ["relayToken"] = relayToken,
                ["provider"] = "tiltify",
                ["campaignIds"] = new JArray(GetConfiguredCampaignIds()),
                ["minimumDonationAmountUsd"] = minimumDonationAmountUsd,
                ["odorKey"] = cookieOdorKey,
                ["requireCampaignMatch"] = requireCampaignMatch
            };

            File.WriteAllText(path, template.ToString(Formatting.Indented), Encoding.UTF8);
            status = "Wrote relay config template to " + path + ".";
            return true;
        }
        catch (Exception e)
        {
            status = "Failed to write relay config template to " + path + ": " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Needs a path with a folder part. Directory.CreateDirectory also succeeds when the folder
    /// already exists, so calling this again is harmless.
    /// </summary>
    private bool TryEnsureConfigDirectory(string configPath, out string status)
    {
        status = string.Empty;
        if (string.IsNullOrWhiteSpace(configPath))
        {
            status = "Relay config path is empty.";
            return false;
        }

        string directory = Path.GetDirectoryName(configPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            status = "Relay config path has no directory: " + configPath + ".";
            return false;
        }

        try
        {
            Directory.CreateDirectory(directory);
            lastConfigDirectory = directory;
            status = "Relay config directory ready at " + directory + ".";
            return true;
        }
        catch (Exception e)
        {
            status = "Failed to create relay config directory " + directory + ": " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Returns false both for a missing key and for text that does not parse, leaving value false.
    /// Callers apply the setting only on true.
    /// </summary>
    private static bool TryReadBool(JObject root, out bool value, params string[] paths)
    {
        value = false;
        string text = FirstString(root, paths);
        return !string.IsNullOrWhiteSpace(text) && bool.TryParse(text, out value);
    }

    /// <summary>
    /// The invariant culture is tried first, then the current culture. NumberStyles.Float has no
    /// thousands separators, so "2,5" fails the first pass and is read as 2.5 only by the second,
    /// on a comma-decimal system.
    /// </summary>
    private static bool TryParseFloat(string value, out float parsed)
    {
        parsed = 0f;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        return float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
               || float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out parsed);
    }

    /// <summary>
    /// An invalid URL or a missing credential is handled like a failed connection: the error is
    /// shown and a reconnect is scheduled, so it keeps retrying with backoff until the settings are
    /// fixed.
    /// </summary>
    private void BeginConnectionAttempt()
    {
        if (isConnectionAttemptRunning)
        {
            return;
        }

        if (!TryBuildRelayUri(out Uri relayUri, out string uriError))
        {
            SetError(uriError);
            ScheduleReconnect();
            return;
        }

        // Cancels the previous source before replacing it, so a leftover task from an earlier
        // attempt stops.
        CancellationTokenSource oldCancellation = connectionCancellation;
        if (oldCancellation != null)
        {
            oldCancellation.Cancel();
            oldCancellation.Dispose();
        }

        connectionCancellation = new CancellationTokenSource();
        CancellationToken cancellationToken = connectionCancellation.Token;
        // Set on the main thread before the task starts and cleared only by the task's queued
        // finally action, so Connect and reconnect cannot start a second attempt in the meantime.
        isConnectionAttemptRunning = true;
        connectionState = RelayConnectionState.Connecting;
        webSocketConnectAttempts++;
        lastWebSocketState = WebSocketState.Connecting.ToString();
        lastError = string.Empty;
        // Started without awaiting. The task catches its own exceptions and reports them through
        // the main-thread queue.
        _ = ConnectAndReceiveAsync(relayUri, cancellationToken);
    }

    /// <summary>
    /// After its first await the task can run off the main thread, so it reaches component state
    /// only through EnqueueMainThreadAction and shares the socket through activeSocket under
    /// socketLock. Cancellation ends quietly, any other exception is reported as an error, and the
    /// finally block always releases the socket and queues the reconnect decision.
    /// </summary>
    private async Task ConnectAndReceiveAsync(Uri relayUri, CancellationToken cancellationToken)
    {
        ClientWebSocket socket = new ClientWebSocket();
        try
        {
            if (keepAliveIntervalSeconds > 0f)
            {
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(keepAliveIntervalSeconds);
            }

            // Published before the handshake so DisconnectFromRelay can find and close it.
            // IsConnected stays false until the socket becomes Open.
            lock (socketLock)
            {
                activeSocket = socket;
            }

            EnqueueMainThreadAction(delegate
            {
                connectionState = RelayConnectionState.Connecting;
                Log($"Connecting to Tiltify relay {relayUri.GetLeftPart(UriPartial.Authority)} using {authenticationMode}.");
            });

            await socket.ConnectAsync(relayUri, cancellationToken).ConfigureAwait(false);

            // The backoff counter resets only after a handshake succeeds, so repeated failures
            // keep lengthening the delay.
            EnqueueMainThreadAction(delegate
            {
                reconnectAttemptCount = 0;
                connectionState = RelayConnectionState.Connected;
                lastWebSocketState = socket.State.ToString();
                lastConnectedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                lastError = string.Empty;
                Log("Connected to Tiltify relay.");
            });

            await ReceiveLoopAsync(socket, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            EnqueueMainThreadAction(delegate
            {
                webSocketErrors++;
                lastWebSocketErrorAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                lastWebSocketError = e.Message;
                lastWebSocketState = socket.State.ToString();
                SetError(e.Message);
            });
        }
        finally
        {
            // Read before Dispose, so the reported state is the last state the socket had while it
            // was still usable.
            string finalSocketState = socket.State.ToString();

            lock (socketLock)
            {
                // Clears the field only if it still points at this socket, so it cannot erase the
                // socket of a newer attempt.
                if (ReferenceEquals(activeSocket, socket))
                {
                    activeSocket = null;
                }
            }

            try
            {
                socket.Dispose();
            }
            catch
            {
            }

            // The reconnect decision uses the value of shouldStayConnected when this action runs,
            // so a Disconnect made while the task was ending takes precedence.
            EnqueueMainThreadAction(delegate
            {
                isConnectionAttemptRunning = false;
                lastWebSocketState = finalSocketState;
                if (shouldStayConnected)
                {
                    ScheduleReconnect();
                }
                else
                {
                    connectionState = RelayConnectionState.Disconnected;
                }
            });
        }
    }

    /// <summary>
    /// Each outer pass reads one message, appending fragments to a new MemoryStream until
    /// EndOfMessage, then queues text messages as UTF-8 strings. A close frame is recorded and
    /// answered, and it ends the loop.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        byte[] buffer = new byte[receiveBufferBytes];

        while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            using (MemoryStream messageStream = new MemoryStream())
            {
                WebSocketReceiveResult result;
                do
                {
                    // Each receive fills at most the buffer, and result.Count tells how much of it
                    // is valid.
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Status and description are copied into locals before the lambda is
                        // queued. socket.State, by contrast, is read when the lambda runs, which
                        // may be after the close reply.
                        string closeStatus = result.CloseStatus.HasValue ? result.CloseStatus.Value.ToString() : "None";
                        string closeDescription = result.CloseStatusDescription ?? string.Empty;
                        EnqueueMainThreadAction(delegate
                        {
                            webSocketCloses++;
                            lastWebSocketCloseAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                            lastWebSocketCloseStatus = closeStatus;
                            lastWebSocketCloseDescription = closeDescription;
                            lastWebSocketState = socket.State.ToString();
                            Log($"Tiltify relay WebSocket close received: {closeStatus} '{closeDescription}'.");
                        });
                        // Answers the peer's close so the socket finishes closing. Returning then
                        // lets the finally block in ConnectAndReceiveAsync schedule a reconnect if
                        // one is still wanted.
                        await CloseSocketAsync(socket).ConfigureAwait(false);
                        return;
                    }

                    if (result.Count > 0)
                    {
                        messageStream.Write(buffer, 0, result.Count);
                    }

                    if (result.EndOfMessage || cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
                while (true);

                // Binary messages are read in full and then discarded.
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    continue;
                }

                // Decoding only after the whole message is collected keeps multi-byte UTF-8
                // characters that span fragments intact.
                string json = Encoding.UTF8.GetString(messageStream.ToArray());
                EnqueueRelayMessage(json);
            }
        }
    }

    /// <summary>
    /// Sends a close only when the socket is Open or has received the peer's close, which this
    /// reply completes. Any exception is ignored, so callers can start it without awaiting.
    /// </summary>
    private async Task CloseSocketAsync(ClientWebSocket socket)
    {
        if (socket == null)
        {
            return;
        }

        try
        {
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Tiltify Cookie manager stopped", CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Polled every frame. It does nothing until ScheduleReconnect has set a time and that time has
    /// passed, and never while an attempt is running or a socket is open.
    /// </summary>
    private void TryReconnectIfNeeded()
    {
        if (!shouldStayConnected || !reconnectEnabled || isConnectionAttemptRunning || IsConnected)
        {
            return;
        }

        if (nextReconnectRealtime < 0f || Time.realtimeSinceStartup < nextReconnectRealtime)
        {
            return;
        }

        BeginConnectionAttempt();
    }

    /// <summary>
    /// Delay is base × 1.5^(attempt − 1), capped. With the defaults of 3 and 30 seconds: attempt 1
    /// waits 3s, 2 waits 4.5s, 3 waits 6.75s, 4 waits 10.1s, 5 waits 15.2s, 6 waits 22.8s, and 7
    /// onward wait 30s. When reconnecting is off or the component is inactive, the state drops to
    /// Disconnected and no time is set.
    /// </summary>
    private void ScheduleReconnect()
    {
        if (!shouldStayConnected || !reconnectEnabled || !isActiveAndEnabled)
        {
            connectionState = RelayConnectionState.Disconnected;
            return;
        }

        reconnectAttemptCount++;
        webSocketReconnectsScheduled++;
        float delay = Mathf.Min(reconnectDelaySeconds * Mathf.Pow(1.5f, Mathf.Max(0, reconnectAttemptCount - 1)), maxReconnectDelaySeconds);
        nextReconnectRealtime = Time.realtimeSinceStartup + delay;
        connectionState = RelayConnectionState.WaitingToReconnect;
        lastReconnectScheduledAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        Log($"Tiltify relay reconnect scheduled in {delay:0.0}s.");
    }

    /// <summary>
    /// Takes one action at a time under the lock and runs it outside the lock. An action that
    /// queues more work therefore does not deadlock, and that work also runs in this frame.
    /// </summary>
    private void DrainMainThreadActions()
    {
        while (true)
        {
            Action action = null;
            lock (queueLock)
            {
                if (mainThreadActions.Count > 0)
                {
                    action = mainThreadActions.Dequeue();
                }
            }

            if (action == null)
            {
                return;
            }

            action();
        }
    }

    /// <summary>
    /// Handles every message received so far, in arrival order. Each one is handled outside the
    /// lock, so parsing and firing never block the receive task.
    /// </summary>
    private void DrainRelayMessages()
    {
        while (true)
        {
            string message = null;
            lock (queueLock)
            {
                if (relayMessages.Count > 0)
                {
                    message = relayMessages.Dequeue();
                }
            }

            if (message == null)
            {
                return;
            }

            HandleRelayMessage(message);
        }
    }

    /// <summary>
    /// Filters run in this order: control message, donation parse, campaign, duplicate, amount.
    /// Duplicates are rejected before counting, so resends never raise donationsReceived. Donations
    /// below the minimum are counted and shown as the last donation but not remembered, so a resend
    /// of one is judged again.
    /// </summary>
    private void HandleRelayMessage(string json)
    {
        messagesReceived++;
        lastMessageAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

        if (TryHandleRelayControlMessage(json, out string controlMessage))
        {
            Log(controlMessage);
            return;
        }

        if (!TryParseDonation(json, out TiltifyDonation donation, out string ignoredReason))
        {
            Log($"Ignored relay message: {ignoredReason}");
            return;
        }

        bool shouldEnforceCampaignMatch = ShouldRequireCampaignMatch();

        // Rejects only when IDs are configured and the donation names a campaign outside them,
        // compared case-insensitively. A donation without a campaign ID passes.
        if (shouldEnforceCampaignMatch && HasConfiguredCampaignIds() && !string.IsNullOrWhiteSpace(donation.campaignId) && !ConfiguredCampaignIdsContain(donation.campaignId))
        {
            Log($"Ignored donation for campaign '{donation.campaignId}'. Expected one of '{campaignId}'.");
            return;
        }

        if (ignoreDuplicateDonationIds && IsDuplicateDonation(donation))
        {
            duplicateDonationsIgnored++;
            Log($"Ignored duplicate Tiltify donation '{donation.DedupeKey}'.");
            return;
        }

        donationsReceived++;
        lastDonationId = donation.donationId;
        lastDonationAmount = FormatDonationAmount(donation);
        lastDonationDisplayName = donation.displayName;

        if (!ShouldTriggerForDonationAmount(donation, out string amountIgnoredReason))
        {
            belowMinimumDonationsIgnored++;
            Log(amountIgnoredReason);
            return;
        }

        QueueOrFireDonationTrigger(donation);
    }

    /// <summary>
    /// Three paths. With pacing off, it fires now and queues only a device-not-ready retry. With no
    /// connected ConnectionManager, it fires now: in sound mode the sound plays without pacing,
    /// otherwise the donation is skipped and remembered rather than left waiting. In every other
    /// case it fires only if nothing is queued and the gap has passed.
    /// </summary>
    private void QueueOrFireDonationTrigger(TiltifyDonation donation)
    {
        if (!queueDonationTriggers || minimumSecondsBetweenCookieFires <= 0f)
        {
            if (FireDonationTriggerNow(donation) == CookieFireResult.DeviceNotReady)
            {
                EnqueueDonationTrigger(donation, "device is not ready");
            }
            return;
        }

        if (!HasConnectedConnectionManager())
        {
            FireDonationTriggerNow(donation);
            return;
        }

        // A new trigger never jumps ahead of queued ones, even if the gap has passed;
        // ProcessPendingDonationTriggers sends those first.
        if (pendingDonationTriggers.Count == 0)
        {
            if (nextCookieFireRealtime < 0f || Time.realtimeSinceStartup >= nextCookieFireRealtime)
            {
                if (FireDonationTriggerNow(donation) == CookieFireResult.DeviceNotReady)
                {
                    EnqueueDonationTrigger(donation, "device is not ready");
                }
                return;
            }
        }

        EnqueueDonationTrigger(donation, "paced behind earlier donation");
    }

    /// <summary>
    /// A full queue drops the newest donation, not the oldest. An accepted trigger adds its key to
    /// the pending set, so a resend is caught as a duplicate while it waits.
    /// </summary>
    private void EnqueueDonationTrigger(TiltifyDonation donation, string reason)
    {
        if (pendingDonationTriggers.Count >= maxQueuedDonationTriggers)
        {
            droppedDonationTriggers++;
            // Remembering the dropped key makes a later resend count as a duplicate instead of a
            // fresh donation.
            RememberProcessedDonation(donation);
            Log($"Dropped Tiltify donation '{donation.donationId}' because the Cookie trigger queue is full ({maxQueuedDonationTriggers}).");
            return;
        }

        pendingDonationTriggers.Enqueue(new PendingDonationTrigger(donation, Time.realtimeSinceStartup));
        TrackPendingDonation(donation);
        queuedDonationTriggers = pendingDonationTriggers.Count;
        Log($"Queued Cookie for Tiltify donation '{donation.donationId}' because {reason}. Queue={queuedDonationTriggers}.");
    }

    /// <summary>
    /// Handles at most the head trigger per frame, and only after the pacing or retry gap. A head
    /// that has waited past the timeout is discarded as a failure, a DeviceNotReady result leaves
    /// it at the head, and any other result removes it. For example, with a 60s timeout, a trigger
    /// enqueued at 100.0 and checked at 160.2 is dropped.
    /// </summary>
    private void ProcessPendingDonationTriggers()
    {
        queuedDonationTriggers = pendingDonationTriggers.Count;
        if (pendingDonationTriggers.Count == 0)
        {
            return;
        }

        // Nothing happens while the gap after the last fire, or after the last not-ready retry, is
        // still running.
        if (nextCookieFireRealtime >= 0f && Time.realtimeSinceStartup < nextCookieFireRealtime)
        {
            return;
        }

        PendingDonationTrigger pending = pendingDonationTriggers.Peek();
        float waitSeconds = Time.realtimeSinceStartup - pending.enqueuedRealtime;
        if (queuedDonationTriggerTimeoutSeconds > 0f && waitSeconds >= queuedDonationTriggerTimeoutSeconds)
        {
            pendingDonationTriggers.Dequeue();
            ForgetPendingDonation(pending.donation);
            RememberProcessedDonation(pending.donation);
            queuedDonationTriggers = pendingDonationTriggers.Count;
            timedOutDonationTriggers++;
            cookieFireFailureCount++;
            lastError = $"Timed out waiting to fire Cookie for donation '{pending.donation.donationId}' after {waitSeconds:0.0}s.";
            Debug.LogWarning($"[TiltifyCookieDonationManager] {lastError}", this);
            return;
        }

        CookieFireResult fireResult = FireDonationTriggerNow(pending.donation);
        // The trigger stays at the head; FireDonationTriggerNow has already set the next retry
        // time.
        if (fireResult == CookieFireResult.DeviceNotReady)
        {
            return;
        }

        // Dispatched, ConnectionUnavailable and PermanentFailure all remove the head, and
        // FireDonationTriggerNow has already remembered its key.
        pendingDonationTriggers.Dequeue();
        ForgetPendingDonation(pending.donation);
        queuedDonationTriggers = pendingDonationTriggers.Count;
    }

    /// <summary>
    /// Applies the bookkeeping for each result. Success and permanent failure remember the key, and
    /// success also starts the pacing gap. Device-not-ready sets a retry time of at least 0.1s
    /// without remembering the key. Connection-unavailable remembers the key, clears the gap and
    /// counts a skip.
    /// </summary>
    private CookieFireResult FireDonationTriggerNow(TiltifyDonation donation)
    {
        CookieFireResult fireResult = TryFireCookie(donation);
        if (fireResult == CookieFireResult.Dispatched)
        {
            RememberProcessedDonation(donation);
            cookieFireSuccessCount++;
            // For example, a 2s gap after a fire at realtime 50 allows the next fire at 52, while
            // a gap of 0 clears the time so the next trigger may go at once.
            nextCookieFireRealtime = minimumSecondsBetweenCookieFires > 0f
                ? Time.realtimeSinceStartup + minimumSecondsBetweenCookieFires
                : -1f;
            if (playDonationSoundInsteadOfOdor)
            {
                Log($"Played donation test sound for Tiltify donation '{donation.donationId}' amount='{FormatDonationAmount(donation)}' donor='{donation.displayName}'.");
            }
            else
            {
                Log($"Fired Cookie for Tiltify donation '{donation.donationId}' amount='{FormatDonationAmount(donation)}' donor='{donation.displayName}'.");
            }
        }
        else if (fireResult == CookieFireResult.DeviceNotReady)
        {
            deviceNotReadyDeferrals++;
            nextCookieFireRealtime = Time.realtimeSinceStartup + Mathf.Max(0.1f, deviceReadyRetrySeconds);
            Log($"Deferred Cookie for Tiltify donation '{donation.donationId}': {lastError}");
        }
        else if (fireResult == CookieFireResult.ConnectionUnavailable)
        {
            // Not retried: without a connection the donation is given up and remembered, and the
            // pacing gap is cleared.
            RememberProcessedDonation(donation);
            deviceUnavailableDonationSkips++;
            nextCookieFireRealtime = -1f;
            Log($"Skipped Cookie for Tiltify donation '{donation.donationId}' because the device connection is unavailable: {lastError}");
        }
        else
        {
            RememberProcessedDonation(donation);
            cookieFireFailureCount++;
        }

        return fireResult;
    }

    /// <summary>
    /// Accepts many envelope shapes. Each field takes the first non-blank value from a list of JSON
    /// paths tried in order, and donationId and campaignId fall back to a deep search by property
    /// name. A message counts as a donation if its type contains "donation", it has a donation ID,
    /// or it has a donation object at the root, under data or under payload. A missing amount is
    /// not rejected here.
    /// </summary>
    private bool TryParseDonation(string json, out TiltifyDonation donation, out string ignoredReason)
    {
        donation = default;
        ignoredReason = string.Empty;

        if (string.IsNullOrWhiteSpace(json))
        {
            ignoredReason = "empty message";
            return false;
        }

        JObject root;
        try
        {
            root = JObject.Parse(json);
        }
        catch (Exception e)
        {
            ignoredReason = "invalid JSON (" + e.Message + ")";
            return false;
        }

        donation.eventType = FirstString(root,
            "eventType",
            "event_type",
            "type",
            "event.type",
            "meta.eventType",
            "meta.event_type",
            "data.eventType",
            "data.event_type",
            "payload.eventType",
            "payload.event_type",
            "payload.meta.eventType",
            "payload.meta.event_type");
        donation.campaignId = FirstString(root,
            "campaignId",
            "campaign_id",
            "factId",
            "fact_id",
            "routedFactId",
            "routedCampaignId",
            "campaign.id",
            "data.campaignId",
            "data.campaign_id",
            "data.campaign.id",
            "payload.campaignId",
            "payload.campaign_id",
            "payload.campaign.id",
            "donation.campaignId",
            "donation.campaign_id",
            "donation.campaign.id",
            "payload.donation.campaignId",
            "payload.donation.campaign_id",
            "payload.donation.campaign.id",
            "data.donation.campaignId",
            "data.donation.campaign_id",
            "data.donation.campaign.id");
        donation.donationId = FirstString(root,
            "donationId",
            "donation_id",
            "donation.id",
            "data.id",
            "data.donationId",
            "data.donation_id",
            "data.donation.id",
            "payload.id",
            "payload.donationId",
            "payload.donation_id",
            "payload.donation.id",
            "payload.data.id",
            "data.payload.donationId",
            "data.payload.donation_id",
            "data.payload.donation.id");
        // The root "id" also serves as eventId, so a message with an id but no donation ID still
        // gets a dedupe key.
        donation.eventId = FirstString(root, "eventId", "event_id", "id", "data.eventId", "data.event_id", "payload.eventId", "payload.event_id");
        // Paths ending in .value or .amount handle amounts sent as objects. A bare "amount" object
        // yields an empty string from TokenToString, so the next path is tried.
        donation.amount = FirstString(root,
            "amount",
            "amount.value",
            "amount.amount",
            "donation.amount",
            "donation.amount.value",
            "donation.amount.amount",
            "data.amount",
            "data.amount.value",
            "data.donation.amount",
            "data.donation.amount.value",
            "data.donation.amount.amount",
            "payload.amount",
            "payload.amount.value",
            "payload.donation.amount",
            "payload.donation.amount.value",
            "payload.donation.amount.amount");
        donation.currency = FirstString(root,
            "currency",
            "amount.currency",
            "donation.currency",
            "donation.amount.currency",
            "data.currency",
            "data.amount.currency",
            "data.donation.currency",
            "data.donation.amount.currency",
            "payload.currency",
            "payload.amount.currency",
            "payload.donation.currency",
            "payload.donation.amount.currency");
        donation.displayName = FirstString(root,
            "displayName",
            "display_name",
            "donorName",
            "donor_name",
            "donor.displayName",
            "donor.display_name",
            "donor.name",
            "donation.displayName",
            "donation.display_name",
            "donation.donorName",
            "donation.donor_name",
            "donation.donor.displayName",
            "donation.donor.name",
            "data.displayName",
            "data.display_name",
            "data.donorName",
            "data.donor_name",
            "data.donation.displayName",
            "data.donation.display_name",
            "data.donation.donorName",
            "data.donation.donor_name",
            "data.donation.donor.displayName",
            "data.donation.donor.name",
            "payload.displayName",
            "payload.display_name",
            "payload.donorName",
            "payload.donor_name",
            "payload.donation.displayName",
            "payload.donation.display_name",
            "payload.donation.donorName",
            "payload.donation.donor_name",
            "payload.donation.donor.displayName",
            "payload.donation.donor.name",
            "payload.data.displayName",
            "payload.data.display_name",
            "payload.data.donorName",
            "payload.data.donor_name");
        donation.message = FirstString(root,
            "message",
            "comment",
            "donor_comment",
            "donation.message",
            "donation.comment",
            "data.message",
            "data.comment",
            "data.donor_comment",
            "data.donation.message",
            "data.donation.comment",
            "payload.message",
            "payload.comment",
            "payload.donor_comment",
            "payload.donation.message",
            "payload.donation.comment",
            "payload.data.message",
            "payload.data.comment",
            "payload.data.donor_comment");
        donation.receivedAt = FirstString(root,
            "receivedAt",
            "received_at",
            "createdAt",
            "created_at",
            "timestamp",
            "meta.generatedAt",
            "meta.generated_at",
            "meta.attemptedAt",
            "meta.attempted_at",
            "data.receivedAt",
            "data.received_at",
            "data.createdAt",
            "data.created_at",
            "data.completedAt",
            "data.completed_at",
            "data.timestamp",
            "payload.receivedAt",
            "payload.received_at",
            "payload.createdAt",
            "payload.created_at",
            "payload.timestamp",
            "payload.meta.generatedAt",
            "payload.meta.generated_at",
            "payload.data.createdAt",
            "payload.data.created_at",
            "payload.data.completedAt",
            "payload.data.completed_at");

        // Depth-first search through the whole tree, so it can pick up a matching name nested
        // anywhere, for example inside a list of items.
        if (string.IsNullOrWhiteSpace(donation.donationId))
        {
            donation.donationId = FindFirstStringByPropertyName(root, "donationId", "donation_id");
        }

        if (string.IsNullOrWhiteSpace(donation.campaignId))
        {
            donation.campaignId = FindFirstStringByPropertyName(root, "campaignId", "campaign_id");
        }

        // The deep search has already run, so any nested donationId property also qualifies the
        // message. The simulated event qualifies through its type "donation.updated" and through
        // donation.id.
        bool finalKnownDonation = ContainsDonationText(donation.eventType)
                                  || !string.IsNullOrWhiteSpace(donation.donationId)
                                  || root.SelectToken("donation") != null
                                  || root.SelectToken("data.donation") != null
                                  || root.SelectToken("payload.donation") != null;
        if (!finalKnownDonation)
        {
            ignoredReason = string.IsNullOrWhiteSpace(donation.eventType) ? "not a donation event" : "not a donation event (type='" + donation.eventType + "')";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only a root type of "connected", in any case, is a control message. It records the auth
    /// mode, device ID and subscriptions for the Inspector and stops the message before donation
    /// parsing. Invalid JSON returns false, so TryParseDonation reports the parse error.
    /// </summary>
    private bool TryHandleRelayControlMessage(string json, out string logMessage)
    {
        logMessage = string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        JObject root;
        try
        {
            root = JObject.Parse(json);
        }
        catch
        {
            return false;
        }

        string messageType = FirstString(root, "type");
        if (!string.Equals(messageType, "connected", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        lastRelayAuthMode = FirstString(root, "authMode");
        lastRelayDeviceId = FirstString(root, "deviceId");
        lastRelaySubscriptions = FormatRelaySubscriptions(root.SelectToken("subscriptions"));
        // A single campaignId or factId is shown when no subscription list is present.
        string legacyFactId = FirstString(root, "campaignId", "factId");
        if (string.IsNullOrWhiteSpace(lastRelaySubscriptions) && !string.IsNullOrWhiteSpace(legacyFactId))
        {
            lastRelaySubscriptions = legacyFactId.Trim();
        }
        logMessage = string.IsNullOrWhiteSpace(lastRelaySubscriptions)
            ? "Connected to relay; no subscription list was provided."
            : "Connected to relay subscriptions: " + lastRelaySubscriptions + ".";
        return true;
    }

    /// <summary>
    /// Used only to choose between pacing and immediate firing. A missing or disconnected manager
    /// makes QueueOrFireDonationTrigger fire at once instead of queueing.
    /// </summary>
    private bool HasConnectedConnectionManager()
    {
        ConnectionManager manager = ConnectionManager.instance;
        return manager != null && manager.isConnected;
    }

    /// <summary>
    /// Checks run in this order. Sound mode bypasses every device check. A failed odor lookup is
    /// permanent. A missing or disconnected manager is unavailable. A false
    /// CanAcceptNextOdorCommand is not-ready, and PlayOdor returning false is also not-ready and
    /// retried. An exception from PlayOdor is permanent. lastError carries the reason for the
    /// caller's log.
    /// </summary>
    private CookieFireResult TryFireCookie(TiltifyDonation donation)
    {
        if (playDonationSoundInsteadOfOdor)
        {
            return TryPlayDonationSound(donation);
        }

        if (!TryResolveCookieOdor(out OdorAsset cookieOdor))
        {
            lastError = $"Could not resolve Cookie odor '{cookieOdorKey}'.";
            Debug.LogWarning($"[TiltifyCookieDonationManager] {lastError}", this);
            return CookieFireResult.PermanentFailure;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
        {
            lastError = "ConnectionManager instance not found.";
            return CookieFireResult.ConnectionUnavailable;
        }

        if (!manager.isConnected)
        {
            lastError = "ConnectionManager is not connected.";
            return CookieFireResult.ConnectionUnavailable;
        }

        if (!manager.CanAcceptNextOdorCommand)
        {
            lastError = $"device is not ready (globalReady={manager.bIsDeviceReady}, localReady={manager.bIsDeviceReadyLocal}).";
            return CookieFireResult.DeviceNotReady;
        }

        bool dispatched;
        try
        {
            dispatched = manager.PlayOdor(cookieOdor, cookieIntensity);
        }
        catch (Exception e)
        {
            lastError = $"Cookie PlayOdor threw for donation '{donation.donationId}': {e.Message}";
            Debug.LogWarning($"[TiltifyCookieDonationManager] {lastError}", this);
            return CookieFireResult.PermanentFailure;
        }

        // A false return is treated as a temporary refusal and retried through the queue, unlike
        // an exception.
        if (!dispatched)
        {
            lastError = $"Cookie PlayOdor was not dispatched for donation '{donation.donationId}'.";
            return CookieFireResult.DeviceNotReady;
        }

        return CookieFireResult.Dispatched;
    }

    /// <summary>
    /// Creates a temporary GameObject with a 2D AudioSource at this object's position and destroys
    /// it 0.25s after the clip ends, with a minimum of 0.1s. Overlapping donations each get their
    /// own source.
    /// </summary>
    private CookieFireResult TryPlayDonationSound(TiltifyDonation donation)
    {
        if (donationSoundClip == null)
        {
            lastError = "Donation sound test mode is enabled, but no donation sound clip is assigned.";
            Debug.LogWarning($"[TiltifyCookieDonationManager] {lastError}", this);
            return CookieFireResult.PermanentFailure;
        }

        try
        {
            GameObject gameObject = new GameObject("Tiltify Donation Test Sound");
            gameObject.transform.SetPositionAndRotation(transform.position, Quaternion.identity);
            AudioSource audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = Mathf.Clamp01(donationSoundVolume);
            audioSource.clip = donationSoundClip;
            audioSource.Play();
            UnityEngine.Object.Destroy(gameObject, Mathf.Max(0.1f, donationSoundClip.length + 0.25f));
            return CookieFireResult.Dispatched;
        }
        catch (Exception e)
        {
            lastError = $"Donation sound playback failed for donation '{donation.donationId}': {e.Message}";
            Debug.LogWarning($"[TiltifyCookieDonationManager] {lastError}", this);
            return CookieFireResult.PermanentFailure;
        }
    }

    /// <summary>
    /// Compares as decimal after converting the float minimum, and ignores currency. With a minimum
    /// of 5, "5.00" passes and "4.99" does not. A missing or unparseable amount is rejected
    /// whenever the minimum is positive.
    /// </summary>
    private bool ShouldTriggerForDonationAmount(TiltifyDonation donation, out string ignoredReason)
    {
        ignoredReason = string.Empty;
        float minimumAmount = Mathf.Max(0f, minimumDonationAmountUsd);
        if (minimumAmount <= 0f)
        {
            return true;
        }

        if (!TryParseDonationAmount(donation.amount, out decimal donationAmount))
        {
            ignoredReason = $"Ignored Tiltify donation '{donation.donationId}': amount '{donation.amount}' could not be parsed. Minimum is {FormatMinimumDonationAmount()}.";
            return false;
        }

        decimal minimum = (decimal)minimumAmount;
        if (donationAmount < minimum)
        {
            ignoredReason = $"Ignored Tiltify donation '{donation.donationId}': amount '{FormatDonationAmount(donation)}' is below minimum {FormatMinimumDonationAmount()}.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Device-token mode without campaign limiting accepts donations for any campaign, which
    /// matches TryBuildRelayUri leaving campaignIds out of the URL in that case.
    /// </summary>
    private bool ShouldRequireCampaignMatch()
    {
        if (!requireCampaignMatch)
        {
            return false;
        }

        if (authenticationMode == RelayAuthenticationMode.DeviceToken && !limitDeviceTokenToCampaignId)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Searches the scene again while the catalog reference is missing, so a catalog that appears
    /// after Awake is still found. The key is trimmed before the lookup.
    /// </summary>
    private bool TryResolveCookieOdor(out OdorAsset odorAsset)
    {
        if (cookieOdorAssetOverride != null)
        {
            odorAsset = cookieOdorAssetOverride;
            return true;
        }

        ResolveOdorCatalog();
        if (odorCatalogDatabase == null || string.IsNullOrWhiteSpace(cookieOdorKey))
        {
            odorAsset = null;
            return false;
        }

        return odorCatalogDatabase.TryGetOdorAsset(cookieOdorKey.Trim(), out odorAsset) && odorAsset != null;
    }

    /// <summary>
    /// Checks both handled and still-queued keys; a blank key is never a duplicate.
    /// </summary>
    private bool IsDuplicateDonation(TiltifyDonation donation)
    {
        string key = donation.DedupeKey;
        return !string.IsNullOrWhiteSpace(key) && (rememberedDonationIds.Contains(key) || pendingDonationTriggerIds.Contains(key));
    }

    private void TrackPendingDonation(TiltifyDonation donation)
    {
        string key = donation.DedupeKey;
        if (!string.IsNullOrWhiteSpace(key))
        {
            pendingDonationTriggerIds.Add(key);
        }
    }

    private void ForgetPendingDonation(TiltifyDonation donation)
    {
        string key = donation.DedupeKey;
        if (!string.IsNullOrWhiteSpace(key))
        {
            pendingDonationTriggerIds.Remove(key);
        }
    }

    /// <summary>
    /// Adds each key once and evicts the oldest keys once past maxRememberedDonationIds. For
    /// example, with a limit of 2, remembering A, B and C leaves B and C.
    /// </summary>
    private void RememberProcessedDonation(TiltifyDonation donation)
    {
        string key = donation.DedupeKey;
        if (string.IsNullOrWhiteSpace(key) || rememberedDonationIds.Contains(key))
        {
            return;
        }

        rememberedDonationIds.Add(key);
        rememberedDonationOrder.Enqueue(key);
        while (rememberedDonationOrder.Count > maxRememberedDonationIds)
        {
            string evictedKey = rememberedDonationOrder.Dequeue();
            rememberedDonationIds.Remove(evictedKey);
        }
    }

    /// <summary>
    /// Checks the credentials for the chosen mode, then appends escaped query parameters to the
    /// configured URL, joined with "&amp;" when it already contains "?" and with "?" otherwise.
    /// Only the ws and wss schemes are accepted.
    /// </summary>
    private bool TryBuildRelayUri(out Uri relayUri, out string error)
    {
        relayUri = null;
        error = string.Empty;

        LoadPersistedDeviceTokenIfNeeded();

        if (string.IsNullOrWhiteSpace(relayWebSocketUrl))
        {
            error = "Tiltify relay WebSocket URL is empty.";
            return false;
        }

        bool useDeviceToken = authenticationMode == RelayAuthenticationMode.DeviceToken;
        if (useDeviceToken)
        {
            if (string.IsNullOrWhiteSpace(deviceToken))
            {
                error = "Quarira device token is empty.";
                return false;
            }
        }
        else
        {
            if (string.IsNullOrWhiteSpace(relayToken))
            {
                error = "Tiltify relay token is empty.";
                return false;
            }

            if (!HasConfiguredCampaignIds())
            {
                error = "Tiltify campaign/event ID is empty.";
                return false;
            }
        }

        EnsureMachineId();
        string baseUrl = relayWebSocketUrl.Trim();
        string separator = baseUrl.Contains("?") ? "&" : "?";

        StringBuilder query = new StringBuilder();
        if (useDeviceToken)
        {
            query.Append("deviceToken=");
            query.Append(Uri.EscapeDataString(deviceToken.Trim()));
            if (limitDeviceTokenToCampaignId && HasConfiguredCampaignIds())
            {
                query.Append("&campaignIds=");
                // The campaign string is sent escaped but as typed, so "a, b" goes out as
                // "a%2C%20b".
                query.Append(Uri.EscapeDataString(campaignId.Trim()));
            }
        }
        else
        {
            query.Append("token=");
            query.Append(Uri.EscapeDataString(relayToken.Trim()));
            query.Append("&campaignIds=");
            query.Append(Uri.EscapeDataString(campaignId.Trim()));
        }
        query.Append("&machineId=");
        query.Append(Uri.EscapeDataString(machineId.Trim()));

        if (!Uri.TryCreate(baseUrl + separator + query, UriKind.Absolute, out relayUri))
        {
            error = "Tiltify relay WebSocket URL is invalid.";
            return false;
        }

        if (!string.Equals(relayUri.Scheme, "ws", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(relayUri.Scheme, "wss", StringComparison.OrdinalIgnoreCase))
        {
            error = "Tiltify relay WebSocket URL must use ws:// or wss://.";
            return false;
        }

        return true;
    }

    private bool HasConfiguredCampaignIds()
    {
        return GetConfiguredCampaignIds().Count > 0;
    }

    /// <summary>
    /// Compares trimmed values case-insensitively against the split list, which is rebuilt on every
    /// call.
    /// </summary>
    private bool ConfiguredCampaignIdsContain(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        List<string> configuredIds = GetConfiguredCampaignIds();
        for (int i = 0; i < configuredIds.Count; i++)
        {
            if (string.Equals(configuredIds[i], value.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Used by the simulated event so that it passes the campaign filter.
    /// </summary>
    private string GetPrimaryCampaignId()
    {
        List<string> configuredIds = GetConfiguredCampaignIds();
        return configuredIds.Count > 0 ? configuredIds[0] : string.Empty;
    }

    /// <summary>
    /// Splits only on commas, semicolons and line breaks, as the tooltip says, and drops blank
    /// entries. For example, "a,,b;\n" gives [a, b].
    /// </summary>
    private List<string> GetConfiguredCampaignIds()
    {
        List<string> ids = new List<string>();
        if (string.IsNullOrWhiteSpace(campaignId))
        {
            return ids;
        }

        string[] parts = campaignId.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string part in parts)
        {
            string trimmed = part.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
            {
                ids.Add(trimmed);
            }
        }

        return ids;
    }

    /// <summary>
    /// The serialized or config value wins; the PlayerPrefs copy is used only when the field is
    /// blank.
    /// </summary>
    private void LoadPersistedDeviceTokenIfNeeded()
    {
        if (!string.IsNullOrWhiteSpace(deviceToken))
        {
            deviceToken = deviceToken.Trim();
            return;
        }

        string savedToken = PlayerPrefs.GetString(DeviceTokenPrefsKey, string.Empty);
        if (!string.IsNullOrWhiteSpace(savedToken))
        {
            deviceToken = savedToken.Trim();
        }
    }

    /// <summary>
    /// Builds "provider:id" text for display; for example, [{provider:"tiltify", factId:"42"}]
    /// gives "tiltify:42". Entries without an ID are left out.
    /// </summary>
    private static string FormatRelaySubscriptions(JToken subscriptionsToken)
    {
        if (subscriptionsToken == null || subscriptionsToken.Type != JTokenType.Array)
        {
            return string.Empty;
        }

        List<string> subscriptions = new List<string>();
        foreach (JToken child in subscriptionsToken.Children())
        {
            string provider = FirstString(child, "provider", "source");
            string id = FirstString(child, "factId", "campaignId", "externalCampaignId");
            if (!string.IsNullOrWhiteSpace(id))
            {
                subscriptions.Add(string.IsNullOrWhiteSpace(provider) ? id.Trim() : provider.Trim() + ":" + id.Trim());
            }
        }

        return string.Join(", ", subscriptions);
    }

    /// <summary>
    /// Priority: the serialized value, then the saved PlayerPrefs value (only when persistence is
    /// on), then a new prefixed 32-hex-digit GUID. With persistence off, the generated ID lives
    /// only in the field and changes on each run.
    /// </summary>
    private void EnsureMachineId()
    {
        if (!string.IsNullOrWhiteSpace(machineId))
        {
            machineId = machineId.Trim();
            return;
        }

        if (generateAndPersistMachineId)
        {
            string savedMachineId = PlayerPrefs.GetString(MachineIdPrefsKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(savedMachineId))
            {
                machineId = savedMachineId.Trim();
                return;
            }
        }

        machineId = "quarira-" + Guid.NewGuid().ToString("N");
        if (generateAndPersistMachineId)
        {
            PlayerPrefs.SetString(MachineIdPrefsKey, machineId);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Searches the scene, including inactive objects, only while the reference is null.
    /// </summary>
    private void ResolveOdorCatalog()
    {
        if (odorCatalogDatabase == null)
        {
            odorCatalogDatabase = FindFirstObjectByType<OdorCatalogDatabase>(FindObjectsInactive.Include);
        }
    }

    /// <summary>
    /// Every caller follows this with ScheduleReconnect or the task's finally action, which replace
    /// Error with WaitingToReconnect or Disconnected. The text remains in lastError.
    /// </summary>
    private void SetError(string error)
    {
        lastError = error ?? string.Empty;
        connectionState = RelayConnectionState.Error;
        if (!string.IsNullOrWhiteSpace(lastError))
        {
            Debug.LogWarning($"[TiltifyCookieDonationManager] {lastError}", this);
        }
    }

    /// <summary>
    /// Called from the background task. Null actions are ignored, so DrainMainThreadActions never
    /// invokes one.
    /// </summary>
    private void EnqueueMainThreadAction(Action action)
    {
        if (action == null)
        {
            return;
        }

        lock (queueLock)
        {
            mainThreadActions.Enqueue(action);
        }
    }

    private void EnqueueRelayMessage(string message)
    {
        lock (queueLock)
        {
            relayMessages.Enqueue(message);
        }
    }

    /// <summary>
    /// Uses Json.NET SelectToken, so dotted paths walk nested objects. The first path that yields a
    /// non-blank scalar wins and is trimmed; objects and arrays count as blank, so the next path is
    /// tried.
    /// </summary>
    private static string FirstString(JToken root, params string[] paths)
    {
        if (root == null || paths == null)
        {
            return string.Empty;
        }

        for (int i = 0; i < paths.Length; i++)
        {
            string path = paths[i];
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            string value = TokenToString(root.SelectToken(path));
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// For each property it checks the name, then searches inside that property before moving to
    /// the next one. A match nested in an earlier property therefore beats a later top-level one.
    /// </summary>
    private static string FindFirstStringByPropertyName(JToken token, params string[] propertyNames)
    {
        if (token == null || propertyNames == null)
        {
            return string.Empty;
        }

        if (token.Type == JTokenType.Object)
        {
            foreach (JProperty property in ((JObject)token).Properties())
            {
                for (int i = 0; i < propertyNames.Length; i++)
                {
                    if (string.Equals(property.Name, propertyNames[i], StringComparison.OrdinalIgnoreCase))
                    {
                        string value = TokenToString(property.Value);
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value.Trim();
                        }
                    }
                }

                string nestedValue = FindFirstStringByPropertyName(property.Value, propertyNames);
                if (!string.IsNullOrWhiteSpace(nestedValue))
                {
                    return nestedValue;
                }
            }
        }
        else if (token.Type == JTokenType.Array)
        {
            foreach (JToken child in token.Children())
            {
                string nestedValue = FindFirstStringByPropertyName(child, propertyNames);
                if (!string.IsNullOrWhiteSpace(nestedValue))
                {
                    return nestedValue;
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Scalars only: numbers, booleans and dates are formatted in the invariant culture, so 18.56
    /// becomes "18.56". Objects, arrays and null give an empty string.
    /// </summary>
    private static string TokenToString(JToken token)
    {
        if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
        {
            return string.Empty;
        }

        if (token.Type == JTokenType.String)
        {
            return token.Value<string>();
        }

        if (token.Type == JTokenType.Integer || token.Type == JTokenType.Float || token.Type == JTokenType.Boolean || token.Type == JTokenType.Date)
        {
            return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
        }

        return string.Empty;
    }

    private static bool ContainsDonationText(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && value.IndexOf("donation", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Text for logs and the Inspector. Amount "18.56" with currency "USD" gives "18.56 USD";
    /// without a currency, only the amount is shown.
    /// </summary>
    private static string FormatDonationAmount(TiltifyDonation donation)
    {
        if (string.IsNullOrWhiteSpace(donation.amount))
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(donation.currency))
        {
            return donation.amount.Trim();
        }

        return donation.amount.Trim() + " " + donation.currency.Trim();
    }

    /// <summary>
    /// NumberStyles.Number allows thousands separators, so "1,000.50" parses as 1000.50 in the
    /// invariant pass. The current-culture pass is a second chance for local formats.
    /// </summary>
    private static bool TryParseDonationAmount(string value, out decimal amount)
    {
        amount = 0m;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string trimmed = value.Trim();
        return decimal.TryParse(trimmed, NumberStyles.Number | NumberStyles.AllowCurrencySymbol, CultureInfo.InvariantCulture, out amount)
               || decimal.TryParse(trimmed, NumberStyles.Number | NumberStyles.AllowCurrencySymbol, CultureInfo.CurrentCulture, out amount);
    }

    /// <summary>
    /// The invariant format drops trailing zeros, so 5 gives "5 USD" and 2.5 gives "2.5 USD".
    /// </summary>
    private string FormatMinimumDonationAmount()
    {
        return minimumDonationAmountUsd.ToString("0.##", CultureInfo.InvariantCulture) + " USD";
    }

    /// <summary>
    /// Only informational messages go through here. Warnings call Debug.LogWarning directly and
    /// appear even with verboseLogs off.
    /// </summary>
    private void Log(string message)
    {
        if (!verboseLogs)
        {
            return;
        }

        Debug.Log("[TiltifyCookieDonationManager] " + message, this);
    }
}
