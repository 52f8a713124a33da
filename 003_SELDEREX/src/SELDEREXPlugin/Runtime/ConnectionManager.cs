/*
 * Owns the single device connection and routes it over native Windows BLE (WinBLEManager), USB
 * serial (SerialManager) or a local WebSocket bridge client, all created in Awake. Init,
 * GlobalAutoConnect, SetPreferredTransport, Connect and ConnectToDevice start connections;
 * InitConnected is the shared success step and Disconnected the shared teardown, resetting
 * session, subscription, readiness, battery and error-status state and raising the UnityEvents.
 * SendData builds packets into the MessageQueueManager queue, Send writes packets to the active
 * transport, and inbound notifications are routed by characteristic UUID. Update applies inspector
 * changes, sends deferred disconnect events, finishes name-based BLE auto-connect and runs serial
 * stall and liveness probes.
 */
using SELDEREX.API;
using SELDEREX.Data;
using SELDEREX.Helper;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting.APIUpdating;

namespace SELDEREX
{
    /// <summary>
    /// A negative execution order makes Unity run this component's Awake, OnEnable and Update
    /// before those of scripts left at the default order 0, so instance, the added manager
    /// components and the per-frame serial checks are settled before default-order scripts run in
    /// the same phase.
    /// </summary>
    [DefaultExecutionOrder(-1300)]
    [MovedFrom(true)]
    public class ConnectionManager : MonoBehaviour
    {
        /// <summary>
        /// Accepted name prefixes for BLE discovery. IsSupportedBleDeviceName compares them without
        /// case against the name with leading whitespace removed, and a token only counts when the
        /// name ends right after it or continues with a letter, digit, dash, underscore or
        /// whitespace character.
        /// </summary>
        private static readonly string[] SupportedBleNameTokens = { "ION", "SELDEREX", "Quarira" };
        /// <summary>
        /// True while a saved BLE target from BeginBleAutoConnectToDevice is being looked for;
        /// every discovered or re-advertised device is then compared with the saved ID first and
        /// the saved name second. ClearBleAutoConnectTarget, which also runs just before the
        /// auto-connect itself, sets it back to false.
        /// </summary>
        private bool _bleAutoConnectTargetActive;
        /// <summary>
        /// One-shot flag that lets the Init call made inside BeginBleAutoConnectToDevice keep the
        /// target it has just stored; Init reads it, skips ClearBleAutoConnectTarget once and
        /// resets it, so any later plain Init call drops the target.
        /// </summary>
        private bool _preserveBleAutoConnectTargetForNextInit;
        private string _bleAutoConnectTargetDeviceId = string.Empty;
        private string _bleAutoConnectTargetDeviceName = string.Empty;
        /// <summary>
        /// Devices whose advertised name equals the saved target name, keyed by trimmed device ID.
        /// Keys compare without case, so repeated advertisements of one device keep a single entry,
        /// and a name-based auto-connect is made only when exactly one entry exists when the delay
        /// ends.
        /// </summary>
        private readonly Dictionary<string, CrossPlatformDevice> _bleAutoConnectNameFallbackCandidates = new Dictionary<string, CrossPlatformDevice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Realtime at which the name fallback is judged, or -1 while no candidate is pending. It
        /// is set only for the first candidate of a window, so further matching devices join the
        /// same window instead of pushing it later.
        /// </summary>
        private float _bleAutoConnectNameFallbackReadyAt = -1f;
        /// <summary>
        /// Wait that lets several same-named devices show up before one is picked: a first name
        /// match seen at realtime 10.0 s is judged by Update at or after 11.5 s.
        /// </summary>
        private const float BleAutoConnectNameFallbackDelaySeconds = 1.5f;

        /// <summary>
        /// Marker for an unknown battery level; LastBatteryPercent holds it before the first
        /// reading and after each connect or disconnect, and HasBatteryPercent is false for any
        /// negative value.
        /// </summary>
        public const int UnknownBatteryPercent = -1;

        /// <summary>
        /// Reason strings for LastSerialAutoConnectFailureReason and OnSerialAutoConnectFailed. The
        /// methods below assign AlreadyRunning, NativeUnavailable and AutoConnectFailed directly,
        /// build exception reasons as "SerialAutoConnectException:" followed by the exception
        /// message, and otherwise copy SerialManager.LastAutoConnectFailureReason when it is not
        /// blank.
        /// </summary>
        public const string SerialFailureAutoConnectFailed = "SerialAutoConnectFailed";
        public const string SerialFailureAlreadyRunning = "SerialAutoConnectAlreadyRunning";
        public const string SerialFailureEnumerationFailed = "SerialEnumerationFailed";
        public const string SerialFailureException = "SerialAutoConnectException";
        public const string SerialFailureHandshakeFailed = "SerialHandshakeFailed";
        public const string SerialFailureInvalidPort = "InvalidSerialPort";
        public const string SerialFailureNativeUnavailable = "NativeSerialUnavailable";
        public const string SerialFailureNoPortsFound = "NoSerialPortsFound";
        public const string SerialFailureNoSupportedAdapter = "NoSupportedSerialAdapterFound";
        public const string SerialFailurePortOpenFailed = "SerialPortOpenFailed";
        public const int ScentChannelCount = 16;
        /// <summary>
        /// Transport that currently carries traffic. In code it changes only through
        /// SetActiveTransportMode, which skips unchanged values, so OnActiveTransportChanged fires
        /// once per real change; deviceState instead records the requested transport family and can
        /// differ while nothing is connected.
        /// </summary>
        [SerializeField]
        SELDEREXConnectionTransportMode activeTransportMode = SELDEREXConnectionTransportMode.None;

        /// <summary>
        /// Singleton reference: Awake sets it and destroys later duplicates, OnEnable re-claims it
        /// when it is null, and OnDestroy clears it only if it still points at the object being
        /// destroyed.
        /// </summary>
        public static ConnectionManager instance;
        /// <summary>
        /// Last logging settings handed to SELDEREXLog.Configure; Update compares the public fields
        /// with these each frame and reconfigures only when one differs.
        /// </summary>
        private SELDEREXLogLevel _previousPluginLogLevel;
        private SELDEREXLogCategory _previousPluginLogCategories;

        [Header("General")]
        [SerializeField]
        public GameObject connectedScreen;
        [SerializeField]
        private ConnectionUI connectionUI;

        [HideInInspector]
        public string connectionType;

        /// <summary>
        /// Transport family chosen for the next or current connection. Send,
        /// SubscribeToCharacteristic, Disconnect and the serial checks branch on it, and the bridge
        /// also runs as BLE_STATE, so BLE-state checks such as IsBleConnected are true for bridge
        /// sessions as well.
        /// </summary>
        public DeviceState deviceState;
        public BLEConnectionStyle bleStyle;

        public OdorantManager Odorant { get; private set; }

        // SETUP variables
        public bool bIsSubbedToReadyState = false;
        /// <summary>
        /// Set when an error-status payload arrives while deviceState is BLE_STATE; once true,
        /// TrySubscribeToErrorStatusCharacteristic makes no further attempts for the session.
        /// InitConnected and ResetNotificationSubscriptions clear it.
        /// </summary>
        bool bHasReceivedErrorStatusNotification = false;
        /// <summary>
        /// Error-status subscribe attempts made this session, capped at
        /// MAX_ERROR_STATUS_SUBSCRIPTION_ATTEMPTS and reset together with the subscription set.
        /// </summary>
        int _errorStatusSubscriptionAttempts = 0;

        /// <summary>
        /// Session flag for every transport; InitConnected sets it and Disconnected clears it, and
        /// the send, subscribe and play methods refuse to act while it is false.
        /// </summary>
        public bool isConnected = false;

        //Odors to be uploaded
        public OdorAsset[] OdorAssetsToUpload;

        [Header("Legacy Device List")]
        [SerializeField]
        GameObject deviceHolder;

        #region Events/Callbacks

        /// <summary>
        /// Raised as a connection path begins, with the state, the BLE style and a short context
        /// string such as "init", "manual_ble_connect" or the serial auto-connect context.
        /// </summary>
        public event Action<DeviceState, BLEConnectionStyle, string> OnConnectionAttemptStarted;
        public event Action<int> BatteryPercentChanged;
        /// <summary>
        /// Receives every raw notification payload before it is parsed;
        /// RaiseRawCharacteristicNotification hands all listeners one cloned array.
        /// </summary>
        public event Action<string, byte[]> RawCharacteristicNotificationReceived;

        #endregion Events/Callbacks

        [Header("Bluetooth")]
        SELDEREXCompanionWebSocketBridgeClient CompanionBridgeClient;
        /// <summary>
        /// Pending delayed bridge reconnect. ClearCompanionBridgeReconnect stops it before any new
        /// one is scheduled, so at most one timer runs.
        /// </summary>
        Coroutine _companionBridgeReconnectCoroutine;
        /// <summary>
        /// Reconnect attempts since the last successful bridge connection or manual connect; it
        /// sets the backoff delay and is compared with CompanionBridgeMaxReconnectAttempts.
        /// </summary>
        int _companionBridgeReconnectAttempt;
        /// <summary>
        /// While true, CanUseCompanionBridge refuses and no reconnect is scheduled.
        /// DisconnectCompanionBridge, Disconnect on a bridge session and
        /// StopCompanionBridgeForNativePath set it; a manual connect or RetryCompanionBridge clears
        /// it.
        /// </summary>
        bool _companionBridgeManualDisconnect;

        /// <summary>
        /// Native Windows BLE component added to this GameObject in Awake and given a
        /// back-reference; it stays null on a duplicate destroyed in Awake.
        /// </summary>
        WinBLEManager WinBLEManager;
        /// <summary>
        /// Serial component added in Awake; the serial operations below check it for null before
        /// use.
        /// </summary>
        SerialManager _serialManager;
        [Header("Serial (Desktop)")]
        [Tooltip("USB serial transport for Windows and macOS desktop editors and standalone builds.")]
        public bool EnableSerial = false;
        /// <summary>
        /// SerialAutoConnect is checked by MaybeAutoConnectSerial; when false, switching to serial
        /// starts no search by itself, though GlobalAutoConnect and SetPreferredTransport start
        /// attempts regardless of it.
        /// </summary>
        [Tooltip("When enabled, automatically searches available serial ports and connects.")]
        public bool SerialAutoConnect = false;
        [Tooltip("Compatibility fallback. When enabled, serial auto-connect may probe unrelated ports after supported ION adapters. This can delay completion when no device is connected.")]
        public bool SerialProbeAllPortsOnAutoConnect = false;
        [Tooltip("When enabled, emits detailed serial telemetry to the console.")]
        public bool SerialDebugLogging = false;
        [Tooltip("When enabled, logs raw serial buffer chunks as they arrive.")]
        public bool SerialRawBufferLogging = false;
        [Tooltip("When enabled, writes raw serial RX bytes to a file for later analysis.")]
        public bool SerialRawFileLogging = false;
        [Header("Serial Liveness (Advanced)")]
        [Tooltip("When enabled, tracks serial transport health and reconciles stale connected state after editor stalls/hitches.")]
        public bool SerialLivenessEnabled = true;
        [Tooltip("Milliseconds to wait before treating missing serial transport as unhealthy. Set to 0 only with the debug override below.")]
        [Min(0)] public int SerialNoDataGraceMs = 3000;
        [Tooltip("When enabled, sends DEVICE_STATE_REQUEST probes before forcing a disconnect on serial health failure.")]
        public bool SerialProbeOnSilence = true;
        [Tooltip("Milliseconds between liveness probes once serial health grace has elapsed.")]
        [Min(250)] public int SerialProbeTimeoutMs = 3000;
        [Tooltip("Number of consecutive probe windows allowed before forcing disconnect.")]
        [Min(1)] public int SerialMaxConsecutiveProbeFailures = 2;
        [Tooltip("When enabled, a long main-thread stall triggers serial session revalidation after resume.")]
        public bool SerialRevalidateAfterStall = true;
        [Tooltip("Main-thread hitch/stall threshold in milliseconds used to trigger serial session revalidation.")]
        [Min(250)] public int SerialStallThresholdMs = 1000;
        [Tooltip("Debug-only override. When true and grace is 0, serial liveness will not force disconnects.")]
        public bool SerialAllowNeverTimeout = false;
        /// <summary>
        /// Snapshots of the inspector fields as last applied. Update compares the live fields with
        /// them each frame, reapplies only the group that changed, then copies the new values in.
        /// </summary>
        private bool _previousEnableSerial;
        private bool _previousSerialAutoConnect;
        private bool _previousSerialDebugLogging;
        private bool _previousSerialRawBufferLogging;
        private bool _previousSerialRawFileLogging;
        private bool _previousSerialLivenessEnabled;
        private int _previousSerialNoDataGraceMs;
        private bool _previousSerialProbeOnSilence;
        private int _previousSerialProbeTimeoutMs;
        private int _previousSerialMaxConsecutiveProbeFailures;
        private bool _previousSerialAllowNeverTimeout;
        /// <summary>
        /// Realtime when UpdateSerialLiveness first saw isConnected true while the serial component
        /// reported no connection; -1 means no mismatch is being timed.
        /// </summary>
        private float _serialTransportLostSinceRealtime = -1f;
        /// <summary>
        /// Realtime of the last liveness probe in the current mismatch, or -1 before the first
        /// probe.
        /// </summary>
        private float _serialLastProbeSentRealtime = -1f;
        /// <summary>
        /// Realtime of the previous Update, used to measure frame gaps for stall detection. -1
        /// makes the next Update only record the time, so time spent disabled is not mistaken for a
        /// stall.
        /// </summary>
        private float _serialLastUpdateRealtime = -1f;
        /// <summary>
        /// Realtime of the latest stall-revalidation probe; inbound data stamped at or after it
        /// ends revalidation as a success. -1 means no probe has gone out yet.
        /// </summary>
        private float _serialSessionLastProbeRealtime = -1f;
        /// <summary>
        /// Realtime of the last serial inbound activity, seeded when a serial session starts and
        /// refreshed by error, ready-state and handled-message traffic.
        /// </summary>
        private float _serialLastInboundRealtime = -1f;
        private int _serialConsecutiveProbeFailures = 0;
        /// <summary>
        /// True from a detected stall until inbound data arrives after a probe, the probes run out,
        /// or a reset condition applies.
        /// </summary>
        private bool _serialSessionRevalidationActive = false;
        private int _serialSessionProbeAttempts = 0;
        /// <summary>
        /// Characteristic that bridge writes in the single-argument Send target.
        /// </summary>
        private const string ION_Write_Characteristic = "6e400002-b5a3-f393-e0a9-e50e24dcca9e";
        /// <summary>
        /// Notification characteristics. The bridge path compares them through IsUuidMatch, which
        /// ignores braces, case and dashes.
        /// </summary>
        private string ION_Sub_Characteristic = "6e400003-b5a3-f393-e0a9-e50e24dcca9e";
        private string ION_Sub_ErrorCharacteristic = "6e400006-b5a3-f393-e0a9-e50e24dcca9e";
        public string ION_Sub_ReadyStateCharacteristic = "6e400005-b5a3-f393-e0a9-e50e24dcca9e";
        private const string ION_Primary_Service = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";
        private const string Battery_Service = "0000180f-0000-1000-8000-00805f9b34fb";
        private const string Battery_Level_Characteristic = "00002a19-0000-1000-8000-00805f9b34fb";
        private const string Battery_Service_Short = "180f";
        private const string Battery_Level_Characteristic_Short = "2a19";
        /// <summary>
        /// Subscriptions already requested this session, stored as normalized
        /// "service|characteristic" keys from BuildSubscriptionKey; a key here makes a non-forced
        /// subscribe a no-op. Cleared on connect and disconnect.
        /// </summary>
        private readonly HashSet<string> _activeNotificationSubscriptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An error payload containing this byte anywhere marks the device as sleeping, and
        /// Disconnected looks for it in the last payload to set LastDisconnectWasDeviceSleep.
        /// </summary>
        private const byte SLEEP_ERROR_CODE = 0x02;
        /// <summary>
        /// Set-state byte GetDeviceSetStateValue returns for the serial transport.
        /// </summary>
        private const byte SERIAL_DEVICE_SET_STATE_VALUE = 0x02;
        private bool bIsDeviceSleeping = false;
        /// <summary>
        /// Re-entrancy guard: TryWakeIfSleeping calls Send, and Send calls TryWakeIfSleeping again,
        /// so the flag stops a second wake from being built inside the first.
        /// </summary>
        private bool _injectingWake;
        /// <summary>
        /// Time.time of the last injected wake, compared with WAKE_THROTTLE_SECONDS.
        /// </summary>
        private float _lastWakeAttemptTime;
        private const float WAKE_THROTTLE_SECONDS = 0.15f; // 150 ms
        /// <summary>
        /// True between BeginSubscriptionHold and ResumeQueueFromSubscription. The message queue is
        /// paused for that span, and ResumeQueueFromSubscription does nothing once it is false, so
        /// only the first of a ready notify, a data notify or the guard timeout resumes the queue.
        /// </summary>
        private bool _waitingForNotificationReady = false;
        /// <summary>
        /// Guard timer from BeginSubscriptionHold; stopped when the queue resumes through another
        /// route or the session ends.
        /// </summary>
        private Coroutine _subscriptionGuardCoroutine;
        /// <summary>
        /// Set only when ConnectToDevice starts a native BLE attempt; cleared by InitConnected,
        /// Disconnected, ConnectAttemptTimeout and the cancel and prepare methods. While true it
        /// blocks new BLE connects, bridge use and global auto-connect.
        /// </summary>
        private bool _isConnecting = false;
        /// <summary>
        /// Device ID of the native BLE attempt in progress. ConnectAttemptTimeout compares it with
        /// the ID it was started for, so a timer left from an older attempt cannot cancel a newer
        /// one.
        /// </summary>
        private string _connectingDeviceId = null;
        private Coroutine _connectAttemptTimeoutCoroutine;
        /// <summary>
        /// Generation number for serial auto-connect. Each attempt takes the next value, and
        /// OnDisable and CancelGlobalAutoConnect also raise it; a background result whose number no
        /// longer matches is discarded and its port closed.
        /// </summary>
        private int _serialAutoConnectAttemptId = 0;
        /// <summary>
        /// True while a background serial auto-connect runs; it blocks new attempts, the blocking
        /// auto-connect and bridge use.
        /// </summary>
        private bool _serialAutoConnectTaskActive = false;
        /// <summary>
        /// Completion shared by every caller that asks for auto-connect while one attempt is
        /// running, so they all get the same Task.
        /// </summary>
        private System.Threading.Tasks.TaskCompletionSource<bool> _serialAutoConnectCompletion = null;
        /// <summary>
        /// Set by OnDisable and OnApplicationQuit and cleared by OnEnable; while true, connects are
        /// refused, outbound packets are dropped and disconnect events are deferred.
        /// </summary>
        private bool _isLifecycleShuttingDown = false;
        /// <summary>
        /// Reason for the next Disconnected call; QueueDisconnectReason stores it trimmed, and
        /// Disconnected reads and clears it.
        /// </summary>
        private string _pendingDisconnectReason;
        /// <summary>
        /// Wait before ConnectAttemptTimeout checks an unfinished native BLE attempt; if Windows
        /// service discovery is still running the wait extends, but not past
        /// WINDOWS_CONNECT_ATTEMPT_HARD_TIMEOUT_SECONDS from the start.
        /// </summary>
        private const float CONNECT_ATTEMPT_TIMEOUT_SECONDS = 8f;
        /// <summary>
        /// Longest realtime wait after a BLE-state connect for a ready notify or data notify before
        /// the queue resumes and readiness is assumed.
        /// </summary>
        private const float SUBSCRIPTION_READY_TIMEOUT = 0.75f;
        private const float WINDOWS_CONNECT_ATTEMPT_HARD_TIMEOUT_SECONDS = 25f;
        /// <summary>
        /// Error-status subscribe attempts allowed per session.
        /// </summary>
        private const int MAX_ERROR_STATUS_SUBSCRIPTION_ATTEMPTS = 2;
        /// <summary>
        /// Minimum unscaled time between a forced error-status subscribe and the previous attempt.
        /// </summary>
        private const float ERROR_STATUS_SUBSCRIPTION_RETRY_INTERVAL_SECONDS = 0.75f;

        #region Deferred Disconnect Notification

        /// <summary>
        /// Set when a disconnect could not be announced (component inactive, not playing or
        /// shutting down) or when OnEnable finds stale serial state; Update sends OnBLEDisconnected
        /// once the window has passed and nothing has connected since.
        /// </summary>
        bool _pendingDeferredDisconnectNotification = false;
        float _deferredDisconnectQueuedRealtime = -1f;
        /// <summary>
        /// Minimum realtime between queueing and sending the deferred disconnect event.
        /// </summary>
        private const float DeferredDisconnectInitialDelaySeconds = 0.2f;

        /// <summary>
        /// Drops a pending deferred disconnect event; new connection attempts and successful
        /// connects call it so an old disconnect is not announced after them.
        /// </summary>
        private void ClearDeferredDisconnectNotification()
        {
            _pendingDeferredDisconnectNotification = false;
            _deferredDisconnectQueuedRealtime = -1f;
        }

        /// <summary>
        /// Starts the deferred window only if nothing is pending or resetDispatchWindow is set, so
        /// repeated queueing does not postpone an event already waiting; a missing timestamp is
        /// also repaired here.
        /// </summary>
        private void QueueDeferredDisconnectNotification(bool resetDispatchWindow = false)
        {
            float now = Time.realtimeSinceStartup;
            if (!_pendingDeferredDisconnectNotification || resetDispatchWindow)
            {
                _deferredDisconnectQueuedRealtime = now;
            }
            else if (_deferredDisconnectQueuedRealtime < 0f)
            {
                _deferredDisconnectQueuedRealtime = now;
            }
            _pendingDeferredDisconnectNotification = true;
        }

        /// <summary>
        /// Called every Update. Sends at most one deferred OnBLEDisconnected after the window, and
        /// drops it if a connection has started or succeeded meanwhile.
        /// </summary>
        private void FlushDeferredDisconnectNotificationIfReady()
        {
            if (!_pendingDeferredDisconnectNotification)
                return;
            // While not playing, inactive or shutting down, the event stays pending rather than
            // being dropped, and goes out once the component runs Update in an active state again.
            if (!Application.isPlaying || !isActiveAndEnabled || _isLifecycleShuttingDown)
                return;
            // A connect in progress or completed since queueing makes the older disconnect moot,
            // so it is discarded.
            if (_isConnecting || isConnected)
            {
                ClearDeferredDisconnectNotification();
                return;
            }

            float now = Time.realtimeSinceStartup;
            if (_deferredDisconnectQueuedRealtime < 0f)
            {
                _deferredDisconnectQueuedRealtime = now;
            }

            // Worked example: queued at 5.00 s, an Update at 5.15 s returns here and an Update at
            // 5.21 s sends the event.
            if (now - _deferredDisconnectQueuedRealtime < DeferredDisconnectInitialDelaySeconds)
            {
                return;
            }

            // Cleared before invoking, so a listener that leads to another Disconnected can queue
            // a new event instead of having it wiped afterwards.
            ClearDeferredDisconnectNotification();
            LogSerialDebug("Emitting deferred disconnect notification.", false);
            OnBLEDisconnected.Invoke();
        }

        #endregion

        #region ConnectionManager Attributes
        [Header("Logging")]
        [Tooltip("Controls the maximum detail level emitted by SELDEREXLog-wrapped plugin messages.")]
        public SELDEREXLogLevel PluginLogLevel = SELDEREXLogLevel.Warning;

        [Tooltip("Controls which SELDEREXLog-wrapped plugin categories are allowed through.")]
        public SELDEREXLogCategory PluginLogCategories = SELDEREXLogCategory.All;
        /// <summary>
        /// Read only in Awake; when true the object is detached to the scene root and kept across
        /// scene loads.
        /// </summary>
        public bool DontDestroyOnLoad = true;

        /// <summary>
        /// Last battery value 0-100 from either source, or UnknownBatteryPercent; reset on connect
        /// and disconnect.
        /// </summary>
        public int LastBatteryPercent { get; private set; } = UnknownBatteryPercent;

        /// <summary>
        /// Raised from InitConnected whatever the transport, serial and bridge included.
        /// </summary>
        public UnityEvent OnBLEConnected = new UnityEvent();

        /// <summary>
        /// Raised by Disconnected when there was a session, attempt or pending subscription to end,
        /// or later by the deferred flush.
        /// </summary>
        public UnityEvent OnBLEDisconnected = new UnityEvent();

        public UnityEvent<string> OnBLEInitError = new UnityEvent<string>();
        public UnityEvent<string> OnBLECompanionPairingFailed = new UnityEvent<string>();

        public UnityEvent<string> OnBLEConnectionAttemptFailed = new UnityEvent<string>();

        public UnityEvent<string> OnBLEAvailabilityUnavailable = new UnityEvent<string>();

        /// <summary>
        /// Raised with the reason when an auto-connect attempt fails without falling back to BLE,
        /// and when the blocking variant fails.
        /// </summary>
        public UnityEvent<string> OnSerialAutoConnectFailed = new UnityEvent<string>();

        public UnityEvent OnBLEInit = new UnityEvent();

        public UnityEvent ONBLEStartScan = new UnityEvent();

        public UnityEvent<CrossPlatformDevice> OnNewDeviceFound = new UnityEvent<CrossPlatformDevice>();

        /// <summary>
        /// Raised when GlobalAutoConnect's serial attempt fails and BLE fallback was allowed; no
        /// BLE scan or connect is started by that path, so listeners decide what follows.
        /// </summary>
        public UnityEvent HandleBLEOnGlobalConnect = new UnityEvent(); 

        /// <summary>
        /// Carries CanAcceptNextOdorCommand when it flips, and true when the subscription guard
        /// times out and forces readiness.
        /// </summary>
        public UnityEvent<bool> OnDeviceReadyStateChanged = new UnityEvent<bool>();

        /// <summary>
        /// Raised together with the C# BatteryPercentChanged event, and only when the clamped
        /// battery value changes.
        /// </summary>
        public UnityEvent<int> OnBatteryPercentChanged = new UnityEvent<int>();

        [Header("Companion WebSocket (Desktop)")]
        [Tooltip("When enabled on desktop, the plugin opportunistically uses the local Companion WebSocket bridge if it is available and already has a connected device.")]
        public bool AutoPreferCompanionBridge = true;
        [Tooltip("When enabled, Companion bridge disconnects/unavailable states use capped reconnect attempts. Manual disconnect suppresses reconnect until manual retry/connect.")]
        public bool EnableCompanionBridgeReconnect = true;
        [Tooltip("Desktop Companion bridge endpoint. The current validated default is ws://127.0.0.1:8080.")]
        public string CompanionBridgeUrl = "ws://127.0.0.1:8080";
        [Tooltip("Optional bearer token for future Companion bridge pairing/auth flows. Leave blank for today's local bridge.")]
        public string CompanionBridgePairingToken = "";
        [Min(0.1f)]
        public float CompanionBridgeConnectTimeoutSeconds = 1.5f;
        /// <summary>
        /// First reconnect delay; each later attempt doubles it, up to
        /// CompanionBridgeReconnectMaxDelaySeconds.
        /// </summary>
        [Min(0.1f)]
        public float CompanionBridgeReconnectInitialDelaySeconds = 0.5f;
        [Min(0.1f)]
        public float CompanionBridgeReconnectMaxDelaySeconds = 8.0f;
        /// <summary>
        /// 0 removes the cap; otherwise ScheduleCompanionBridgeReconnect stops once this many
        /// attempts have been made since the last success or manual connect.
        /// </summary>
        [Min(0)]
        public int CompanionBridgeMaxReconnectAttempts = 3;
        public UnityEvent OnCompanionBridgeConnected = new UnityEvent();
        public UnityEvent OnCompanionBridgeDisconnected = new UnityEvent();
        public UnityEvent<string> OnCompanionBridgeUnavailable = new UnityEvent<string>();
        public UnityEvent OnCompanionBridgeFallbackToNative = new UnityEvent();
        public UnityEvent<SELDEREXConnectionTransportMode> OnActiveTransportChanged = new UnityEvent<SELDEREXConnectionTransportMode>();

        public bool HasBatteryPercent => LastBatteryPercent >= 0;

        public string LastDisconnectReason { get; private set; } = string.Empty;

        public string LastSerialAutoConnectFailureReason { get; private set; } = string.Empty;
        /// <summary>
        /// bIsDeviceReady follows the device's ready-state notifications, while bIsDeviceReadyLocal
        /// goes false when this class dispatches an odor command and true again on the next
        /// ready-state notify; CanAcceptNextOdorCommand needs both plus isConnected.
        /// </summary>
        public bool bIsDeviceReady = true;
        public bool bIsDeviceReadyLocal = true;
        public bool IsBleConnected => isConnected && deviceState == DeviceState.BLE_STATE;
        public bool IsSerialConnected => _serialManager != null && _serialManager.IsConnected;
        public SELDEREXConnectionTransportMode ActiveTransportMode => activeTransportMode;
        /// <summary>
        /// True when the last disconnect reason marks a deliberate end (manual, lifecycle, quit,
        /// protocol init failure or manual bridge disconnect), per
        /// ShouldSuppressAutoReconnectForDisconnectReason.
        /// </summary>
        public bool LastDisconnectSuppressesAutoReconnect { get; private set; }
        public bool IsDeviceSleeping => bIsDeviceSleeping;
        /// <summary>
        /// Set in Disconnected from the sleeping flag or a sleep byte in the last error payload,
        /// and cleared by InitConnected.
        /// </summary>
        public bool LastDisconnectWasDeviceSleep { get; private set; } = false;
        /// <summary>
        /// Counts fresh connections; 0 is skipped on wrap-around, so 0 only means no session has
        /// started yet.
        /// </summary>
        public uint ConnectionSessionId { get; private set; } = 0;
        public bool CanAcceptNextOdorCommand => isConnected && bIsDeviceReady && bIsDeviceReadyLocal;
        /// <summary>
        /// Incremented on every error payload and reset to 0 on connect and disconnect, so a reader
        /// can tell a new payload from a repeat of the same bytes.
        /// </summary>
        public int ErrorStatusVersion { get; private set; }
        /// <summary>
        /// -999 means no error-status subscribe attempt yet; the retry check tests against -998 so
        /// the marker is not read as a real time.
        /// </summary>
        private float _lastErrorStatusSubscriptionAttemptRealtime = -999f;
        /// <summary>
        /// Copy of the latest error payload, empty when none has arrived this session.
        /// </summary>
        public byte[] LatestErrorStatusBytes { get; private set; } = Array.Empty<byte>();
        public SELDEREX.API.DeviceState PreferredTransport => _preferredTransport;

        #endregion ConnectionManager Attributes

        #region Message Queue

        /// <summary>
        /// The MessageQueueManager component added in Awake; the queue calls in this class go
        /// through the type's static members instead.
        /// </summary>
        public MessageQueueManager MessageQueue { get; private set; }

        #endregion Message Queue


        #region Misc Vars

        /// <summary>
        /// Name reported to the UI; InitConnected replaces it with GetDeviceName, which falls back
        /// to this value.
        /// </summary>
        public string activeDeviceName = "";

        #endregion Misc Vars

        #region Cross-Platform Device List
        /// <summary>
        /// Supported devices seen in advertisements, unique by device ID; GetDiscoveredDevices
        /// returns this list itself, not a copy.
        /// </summary>
        private List<CrossPlatformDevice> discoveredDevices = new List<CrossPlatformDevice>();

        //Discovery events argument
        private ConcurrentQueue<CrossPlatformDevice> _pendingDevices = new ConcurrentQueue<CrossPlatformDevice>();

        #endregion Cross-Platform Device List

        /// <summary>
        /// Transport the settings currently ask for; ApplyPreferredTransport and successful serial
        /// or bridge connects write it.
        /// </summary>
        private SELDEREX.API.DeviceState _preferredTransport = SELDEREX.API.DeviceState.BLE_STATE;

        /// <summary>
        /// Upload gate for CSV transfers: each DEVICE_SAVE_CSV_FILE send closes it, and the
        /// SELDEREXMessage.OnCSVCanUpload listener added in Awake opens it again.
        /// </summary>
        private bool bcanUploadCSV = true;

        /// <summary>
        /// Name filter for advertisements and discovered-device entries. Worked examples: "ION" and
        /// " ion_2" pass, "ION.3" fails because '.' is not an allowed follower, and "XION" fails
        /// because the token must come first; a letter after the token also passes, so "IONX" is
        /// accepted.
        /// </summary>
        public static bool IsSupportedBleDeviceName(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName))
            {
                return false;
            }

            // Only leading whitespace is removed; the token must start the remaining text.
            string trimmedName = deviceName.TrimStart();
            foreach (string token in SupportedBleNameTokens)
            {
                if (!trimmedName.StartsWith(token, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The name is exactly a token, with nothing after it.
                if (trimmedName.Length == token.Length)
                {
                    return true;
                }

                char next = trimmedName[token.Length];
                if (char.IsLetterOrDigit(next) || next == '-' || next == '_' || char.IsWhiteSpace(next))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the runtime: enforces a single instance, adds the Windows BLE, serial, odorant
        /// and queue components, creates the bridge client, and applies the serial settings once
        /// before the first Update.
        /// </summary>
        private void Awake()
        {
            // Logging is configured before the duplicate check so the duplicate warning obeys the
            // configured level.
            ApplyPluginLoggingSettings(initializing: true);
            _previousPluginLogLevel = PluginLogLevel;
            _previousPluginLogCategories = PluginLogCategories;

            // Prevent duplicate persistent singletons.
            if (instance != null && instance != this)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "Duplicate ConnectionManager instance detected. Destroying duplicate to preserve singleton lifecycle.", this);
                Destroy(gameObject);
                return;
            }

            // Set before the manager components are added; AddComponent runs a new component's
            // Awake at once, so any of them reading ConnectionManager.instance there sees this
            // object.
            instance = this;
            // Initialized before any background serial task can post its result back to the main
            // thread.
            MainThreadDispatcher.Init();

            WinBLEManager = gameObject.AddComponent<WinBLEManager>();
            WinBLEManager.ConnectionManagerRef = this;

            _serialManager = gameObject.AddComponent<SerialManager>();
            _serialManager.ConnectionManagerRef = this;
            EnsureCompanionBridgeClient();

            SELDEREXMessage.OnCSVCanUpload.AddListener(() => { bcanUploadCSV = true; });

            // Unity keeps only root GameObjects across scene loads, so the object is unparented
            // first.
            if (DontDestroyOnLoad)
            {
                if (this.transform.parent != null)
                {
                    this.transform.SetParent(null); // Detach the script instance object only if it's attached to some other object
                }
                UnityEngine.Object.DontDestroyOnLoad(gameObject);
            }

            Odorant = gameObject.AddComponent<OdorantManager>();
            MessageQueue = gameObject.AddComponent<MessageQueueManager>();

            // Snapshots match the live fields before the Apply calls, so the first Update sees no
            // change and does not run the same handlers again.
            _previousEnableSerial = EnableSerial;
            _previousSerialAutoConnect = SerialAutoConnect;
            _previousSerialDebugLogging = SerialDebugLogging;
            _previousSerialRawBufferLogging = SerialRawBufferLogging;
            _previousSerialRawFileLogging = SerialRawFileLogging;
            _previousSerialLivenessEnabled = SerialLivenessEnabled;
            _previousSerialNoDataGraceMs = SerialNoDataGraceMs;
            _previousSerialProbeOnSilence = SerialProbeOnSilence;
            _previousSerialProbeTimeoutMs = SerialProbeTimeoutMs;
            _previousSerialMaxConsecutiveProbeFailures = SerialMaxConsecutiveProbeFailures;
            _previousSerialAllowNeverTimeout = SerialAllowNeverTimeout;
            // Early value only; ApplySerialInspectorToggles below resolves the preference again
            // and may start a serial auto-connect when SerialAutoConnect is set and the component
            // is active.
            _preferredTransport = EnableSerial ? SELDEREX.API.DeviceState.SERIAL_STATE : SELDEREX.API.DeviceState.BLE_STATE;
            // initializing: true suppresses the change messages these Apply methods log on later
            // calls.
            ApplySerialDebugLoggingFlag(initializing: true);
            ApplySerialRawBufferLoggingFlag(initializing: true);
            ApplySerialRawFileLoggingFlag(initializing: true);
            ApplySerialLivenessSettingsFlag(initializing: true);
            ApplySerialInspectorToggles(initializing: true);

            // Connect the internal error notifier hook for device sleep detection
            OnErrorUpdateResponse += OnErrorBytesReceived;
            // Both hooks come off again in OnDestroy. OnAnyMessageHandled clears the sleeping flag
            // for every handled message, feeds the protocol battery parser and, in serial state,
            // stamps inbound activity.
            MessageQueueManager.OnHandleResponse.AddListener(OnAnyMessageHandled);
        }

        void Start()
        {
        }

        /// <summary>
        /// Pushes the public level and category mask to SELDEREXLog; only later changes are logged.
        /// </summary>
        private void ApplyPluginLoggingSettings(bool initializing = false)
        {
            SELDEREXLog.Configure(PluginLogLevel, PluginLogCategories);
            if (!initializing)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.General,
                    $"Logging configured. level={PluginLogLevel}, categories={PluginLogCategories}.",
                    this);
            }
        }


        /// <summary>
        /// Re-arms the component after a disable: lifts the shutdown flag and resets stall timing
        /// so a fresh connect or probe cycle can start.
        /// </summary>
        private void OnEnable()
        {
            // Re-claims the singleton if it was cleared.
            if (instance == null)
            {
                instance = this;
            }
            else if (instance != this)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "OnEnable called on duplicate ConnectionManager instance. Ignoring duplicate lifecycle callbacks.", this);
                return;
            }
            // Lifting the shutdown flag re-enables connects, sends and immediate disconnect
            // events.
            _isLifecycleShuttingDown = false;
            // Starting the stall clock now keeps the disabled period from counting as a
            // main-thread stall in the next Update.
            _serialLastUpdateRealtime = Time.realtimeSinceStartup;
            ResetSerialSessionRevalidation();

            // A serial session marked connected while the serial component is closed is stale, so
            // a deferred disconnect event is queued with a fresh 0.2 s window.
            if (Application.isPlaying && isConnected && deviceState == SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                if (_serialManager == null || !_serialManager.IsConnected)
                {
                    LogSerialDebug("Lifecycle resume found stale serial connected state; queueing deferred disconnect.", force: true);
                    QueueDeferredDisconnectNotification(resetDispatchWindow: true);
                }
            }
        }

        /// <summary>
        /// Treats disabling as the end of the session: invalidates any serial auto-connect in
        /// flight and runs Disconnect with a lifecycle reason.
        /// </summary>
        private void OnDisable()
        {
            // Duplicates that never became the singleton do nothing here.
            if (instance != null && instance != this)
            {
                return;
            }
            _isLifecycleShuttingDown = true;
            // Raising the generation makes a background serial result that finishes later close
            // its port and resolve false.
            _serialAutoConnectAttemptId++;
            _serialLastUpdateRealtime = -1f;
            ResetSerialSessionRevalidation();
            // A reason starting with "Lifecycle" sets LastDisconnectSuppressesAutoReconnect. With
            // the shutdown flag already set, Disconnect skips the set-state write and Disconnected
            // defers its event instead of raising it now.
            QueueDisconnectReason("LifecycleDisable");
            Disconnect();
            isConnected = false;
            connectionType = "";
        }

        /// <summary>
        /// Stores the reason for the next Disconnected; the last non-blank call wins and blank
        /// reasons are ignored.
        /// </summary>
        public void QueueDisconnectReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return;
            }

            _pendingDisconnectReason = reason.Trim();
        }

        /// <summary>
        /// Reads the queued reason without clearing it.
        /// </summary>
        private string PeekDisconnectReason(string fallback)
        {
            return string.IsNullOrWhiteSpace(_pendingDisconnectReason) ? fallback : _pendingDisconnectReason;
        }

        /// <summary>
        /// Reads and clears the queued reason, so each reason labels exactly one disconnect.
        /// </summary>
        private string ConsumeDisconnectReason(string fallback)
        {
            string resolved = PeekDisconnectReason(fallback);
            _pendingDisconnectReason = null;
            return resolved;
        }

        /// <summary>
        /// Stops scanning and any bridge reconnect timer, disposes the bridge client and detaches
        /// the hooks added in Awake.
        /// </summary>
        private void OnDestroy()
        {
            // Only the registered instance clears the singleton, so destroying a duplicate leaves
            // the real instance in place.
            if (instance == this)
            {
                instance = null;
            }
            StopScan();
            ClearCompanionBridgeReconnect();
            CompanionBridgeClient?.Dispose();
            CompanionBridgeClient = null;
            OnErrorUpdateResponse -= OnErrorBytesReceived;
            MessageQueueManager.OnHandleResponse.RemoveListener(OnAnyMessageHandled);
        }

        #region Check Ble is enabled and supported

        /// <summary>
        /// False whenever the Windows BLE runtime is unavailable; otherwise it needs the adapter to
        /// be both enabled and supported.
        /// </summary>
        public bool IsBLESupported()
        {
            string reason;
            if (WinBLEManager == null || !WinBLEManager.IsRuntimeAvailable(out reason))
            {
                return false;
            }

            return WinBLEManager.IsBLEEnabled() && WinBLEManager.IsBLESupported();
        }

        public bool IsBLEEnabled()
        {
            string reason;
            return WinBLEManager != null &&
                   WinBLEManager.IsRuntimeAvailable(out reason) &&
                   WinBLEManager.IsBLEEnabled();
        }

        public bool IsAndroidLocationServicesEnabled()
        {
            return true;
        }

        /// <summary>
        /// Starts a connection path for the given state. BLE_STATE begins an open scan, a
        /// paired-device scan or nothing, depending on the style, and then offers the bridge; other
        /// states only record the choice.
        /// </summary>
        public void Init(SELDEREX.API.DeviceState ds, BLEConnectionStyle bs = BLEConnectionStyle.SCAN)
        {
            // The auto-connect target survives only the Init call made by
            // BeginBleAutoConnectToDevice; any other Init drops it.
            if (!_preserveBleAutoConnectTargetForNextInit)
            {
                ClearBleAutoConnectTarget();
            }
            _preserveBleAutoConnectTargetForNextInit = false;
            deviceState = ds;
            bleStyle = bs;
            // May override the requested state: with EnableSerial true, Init(BLE_STATE) resolves
            // to SERIAL_STATE, deviceState becomes SERIAL_STATE and, in play mode with
            // SerialAutoConnect set, a serial search starts; the BLE branches below are then
            // skipped.
            ApplyPreferredTransport(ds, "Init", allowAutoConnect: Application.isPlaying);
            OnConnectionAttemptStarted?.Invoke(deviceState, bleStyle, "init");
            string windowsBleUnavailableReason = null;
            // A missing Windows BLE runtime ends Init with OnBLEInitError, before any scan or
            // bridge attempt.
            if (deviceState == SELDEREX.API.DeviceState.BLE_STATE &&
                (WinBLEManager == null || !WinBLEManager.IsRuntimeAvailable(out windowsBleUnavailableReason)))
            {
                string reason = string.IsNullOrWhiteSpace(windowsBleUnavailableReason)
                    ? "Windows BLE initialization was skipped because the Windows BLE manager is unavailable."
                    : windowsBleUnavailableReason;
                SELDEREXLog.Warning(SELDEREXLogCategory.BLE, reason, this);
                OnBLEInitError.Invoke(reason);
                return;
            }
            switch (deviceState)
            {
                case SELDEREX.API.DeviceState.BLE_STATE:
                    try
                    {
                        switch (bleStyle)
                        {
                            case BLEConnectionStyle.SCAN:
                                // Only the open scan empties the discovered list; the
                                // paired-device scan adds to what is already there.
                                ClearDiscoveredDevices();
                                if (!WinBLEManager.StartDeviceScan(out string scanReason))
                                {
                                    string reason = string.IsNullOrWhiteSpace(scanReason)
                                        ? "Windows BLE scan could not be started."
                                        : scanReason;
                                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, reason, this);
                                    OnBLEInitError.Invoke(reason);
                                    return;
                                }
                                OnBLEInit.Invoke();
                                break;

                            case BLEConnectionStyle.OS:
                                if (!WinBLEManager.StartPairedDeviceScan(out string pairedScanReason))
                                {
                                    string reason = string.IsNullOrWhiteSpace(pairedScanReason)
                                        ? "Windows paired-device BLE scan could not be started."
                                        : pairedScanReason;
                                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, reason, this);
                                    OnBLEInitError.Invoke(reason);
                                    return;
                                }
                                OnBLEInit.Invoke();
                                break;

                            // In-app style starts no scan here and only reports init.
                            case BLEConnectionStyle.InApp:
                            default:
                                OnBLEInit.Invoke();
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions from the Windows manager become an init error carrying the
                        // exception text instead of reaching the caller.
                        SELDEREXLog.Exception(SELDEREXLogCategory.BLE, e, this);
                        OnBLEInitError.Invoke("error:" + e);
                    }
                    break;
                case SELDEREX.API.DeviceState.SERIAL_STATE:
                    break;
                case SELDEREX.API.DeviceState.BT_STATE:
                    break;
                case SELDEREX.API.DeviceState.OTG_State:
                    break;
            }

            // Runs after a successful scan step in every BLE style; CanUseCompanionBridge still
            // refuses while another transport is connected or connecting.
            if (deviceState == SELDEREX.API.DeviceState.BLE_STATE)
            {
                TryAutoConnectCompanionBridge();
            }

            // Diagnostic only; the results do not affect the path taken.
            if (deviceState == SELDEREX.API.DeviceState.BLE_STATE)
            {
                bool isSupported = IsBLESupported();
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE Supported: " + isSupported, this);
                bool isEnabled = IsBLEEnabled();
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "BLE Enabled: " + isEnabled, this);
            }
        }

        /// <summary>
        /// Serial-first auto-connect: switches the preference to serial and starts a background
        /// search; on failure the serial settings are switched off and, if allowed,
        /// HandleBLEOnGlobalConnect tells listeners to try BLE.
        /// </summary>
        public void GlobalAutoConnect(bool allowBleFallback = true)
        {
            if (_isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled)
                return;

            // A pending disconnect event from an older session is dropped before the new attempt.
            ClearDeferredDisconnectNotification();

            // No-op while a session exists, a BLE attempt runs or a serial search is already
            // active.
            if (isConnected || _isConnecting || _serialAutoConnectTaskActive)
                return;

            // Serial is forced on in both fields, and the snapshots are updated so Update does not
            // react to these writes by running ApplySerialInspectorToggles.
            EnableSerial = true;
            SerialAutoConnect = true;
            _previousEnableSerial = EnableSerial;
            _previousSerialAutoConnect = SerialAutoConnect;
            // allowAutoConnect is false so ApplyPreferredTransport does not start its own quiet
            // attempt; the explicit attempt below carries the reset and fallback options instead.
            ApplyPreferredTransport(SELDEREX.API.DeviceState.SERIAL_STATE, "GlobalAutoConnect", allowAutoConnect: false);
            // resetTransportOnFailure true means a failed search turns EnableSerial and
            // SerialAutoConnect off and returns to the BLE preference.
            StartSerialAutoConnectAttempt(
                baudRate: 115200,
                logDetails: true,
                context: "GlobalAutoConnect",
                resetTransportOnFailure: true,
                allowBleFallback: allowBleFallback,
                probeAllPorts: SerialProbeAllPortsOnAutoConnect);
        }

        /// <summary>
        /// Stops an in-progress global auto-connect. A live session is kept and only connecting
        /// state is cleared; otherwise serial is switched off, the serial port and bridge are
        /// closed and any pending native BLE attempt is cancelled.
        /// </summary>
        public void CancelGlobalAutoConnect()
        {
            // Invalidates the background serial result whichever branch follows.
            _serialAutoConnectAttemptId++;
            StopScan();
            // Connected already: keep the session and only clear leftover attempt state.
            if (isConnected)
            {
                _isConnecting = false;
                _connectingDeviceId = null;
                if (_connectAttemptTimeoutCoroutine != null)
                {
                    StopCoroutine(_connectAttemptTimeoutCoroutine);
                    _connectAttemptTimeoutCoroutine = null;
                }
                return;
            }

            if (EnableSerial || SerialAutoConnect)
            {
                EnableSerial = false;
                SerialAutoConnect = false;
                _previousEnableSerial = EnableSerial;
                _previousSerialAutoConnect = SerialAutoConnect;
                ApplyPreferredTransport(SELDEREX.API.DeviceState.BLE_STATE, "GlobalAutoConnectCancel");
            }

            if (_serialManager != null)
            {
                _serialManager.Disconnect();
            }
            StopCompanionBridgeForNativePath("Global auto-connect canceled.");

            // A pending native BLE attempt is abandoned through the Windows manager's disconnect.
            if (_isConnecting && deviceState == SELDEREX.API.DeviceState.BLE_STATE)
            {
                CancelPendingBleConnectionAttempt();
            }

            _isConnecting = false;
            _connectingDeviceId = null;
            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
                _connectAttemptTimeoutCoroutine = null;
            }

            // Subscription wait state is cleared together with its guard timer.
            bIsSubbedToReadyState = false;
            _waitingForNotificationReady = false;
            if (_subscriptionGuardCoroutine != null)
            {
                StopCoroutine(_subscriptionGuardCoroutine);
                _subscriptionGuardCoroutine = null;
            }
        }

        /// <summary>
        /// Tears down scanning, pending native BLE work, any serial port and the bridge before a
        /// serial search. Unlike CancelGlobalAutoConnect it leaves EnableSerial, SerialAutoConnect
        /// and the serial generation number as they are.
        /// </summary>
        public void PrepareForSerialAutoConnect()
        {
            ClearDeferredDisconnectNotification();
            StopScan();
            _isConnecting = false;
            _connectingDeviceId = null;
            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
                _connectAttemptTimeoutCoroutine = null;
            }

            if (WinBLEManager != null)
            {
                WinBLEManager.CancelPendingOperations(disconnectSelectedDevice: false);
            }

            _serialManager?.Disconnect();
            StopCompanionBridgeForNativePath("Serial auto-connect requested.");
        }

        #endregion Check Ble is enabled and supported
        /// <summary>
        /// Manual bridge connect; clears a previous manual disconnect and the reconnect count
        /// first.
        /// </summary>
        public void ConnectCompanionBridge()
        {
            StartCompanionBridgeConnect(manualConnect: true);
        }

        /// <summary>
        /// Manual bridge disconnect: blocks reconnects, closes the socket and, if the bridge was
        /// the transport or mid-connect, ends the session with a reason that suppresses
        /// auto-reconnect.
        /// </summary>
        public void DisconnectCompanionBridge()
        {
            _companionBridgeManualDisconnect = true;
            ClearCompanionBridgeReconnect();
            CompanionBridgeClient?.Disconnect();
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket || IsCompanionBridgeConnecting())
            {
                QueueDisconnectReason("CompanionBridgeManualDisconnect");
                Disconnected();
            }
        }

        /// <summary>
        /// Starts a fresh bridge try with the attempt counter back at 0, so the full backoff
        /// sequence is available again.
        /// </summary>
        public void RetryCompanionBridge()
        {
            _companionBridgeManualDisconnect = false;
            _companionBridgeReconnectAttempt = 0;
            ClearCompanionBridgeReconnect();
            StartCompanionBridgeConnect(manualConnect: true);
        }

        public bool IsCompanionBridgeConnected()
        {
            return CompanionBridgeClient != null && CompanionBridgeClient.IsConnected;
        }

        public bool IsCompanionBridgeConnecting()
        {
            return CompanionBridgeClient != null && CompanionBridgeClient.IsConnecting;
        }

        public SELDEREXConnectionTransportMode GetActiveTransportMode()
        {
            return activeTransportMode;
        }

        /// <summary>
        /// Reports the largest BLE write payload. Returns false when not connected in BLE_STATE,
        /// when the Windows runtime is unavailable, or when the reported size is 0 or less; bytes
        /// stays 0 in the first two cases.
        /// </summary>
        public bool TryGetMaxBleWritePayloadBytes(string serviceUuid, string characteristicUuid, out int bytes)
        {
            bytes = 0;
            if (!isConnected || deviceState != SELDEREX.API.DeviceState.BLE_STATE)
            {
                return false;
            }

            string reason;
            if (WinBLEManager == null || !WinBLEManager.IsRuntimeAvailable(out reason))
            {
                return false;
            }

            bytes = WinBLEManager.GetMaxWritePayloadBytes(serviceUuid, characteristicUuid);
            return bytes > 0;
        }

        /// <summary>
        /// Asks the bridge to read a characteristic; false unless the bridge is the live transport
        /// and the request went out. A successful reply is routed by
        /// OnCompanionBridgeReadResultReceived.
        /// </summary>
        public bool ReadCompanionGattCharacteristic(string characteristicUuid)
        {
            return IsUsingCompanionBridge() && CompanionBridgeClient.SendGattRead(characteristicUuid);
        }

        /// <summary>
        /// Creates the bridge client once and wires all its callbacks; later calls return at once,
        /// so the handlers are attached only once.
        /// </summary>
        private void EnsureCompanionBridgeClient()
        {
            if (CompanionBridgeClient != null)
            {
                return;
            }

            CompanionBridgeClient = new SELDEREXCompanionWebSocketBridgeClient();
            CompanionBridgeClient.Connected += OnCompanionBridgeClientConnected;
            CompanionBridgeClient.ConnectionFailed += OnCompanionBridgeClientConnectionFailed;
            CompanionBridgeClient.Closed += OnCompanionBridgeClientClosed;
            CompanionBridgeClient.NotificationReceived += OnCompanionBridgeNotificationReceived;
            CompanionBridgeClient.WriteResultReceived += OnCompanionBridgeWriteResultReceived;
            CompanionBridgeClient.ReadResultReceived += OnCompanionBridgeReadResultReceived;
            CompanionBridgeClient.ErrorReceived += OnCompanionBridgeErrorReceived;
        }

        /// <summary>
        /// Automatic bridge try used by Init; AutoPreferCompanionBridge false turns it off.
        /// </summary>
        private void TryAutoConnectCompanionBridge()
        {
            if (!AutoPreferCompanionBridge)
            {
                return;
            }

            StartCompanionBridgeConnect(manualConnect: false);
        }

        /// <summary>
        /// Shared connect entry for manual and automatic bridge tries.
        /// </summary>
        private void StartCompanionBridgeConnect(bool manualConnect)
        {
            // Manual tries clear the manual-disconnect block and the reconnect count before the
            // eligibility check, so they can override an earlier manual disconnect.
            if (manualConnect)
            {
                _companionBridgeManualDisconnect = false;
                _companionBridgeReconnectAttempt = 0;
            }

            // Only manual tries report ineligibility; automatic ones return quietly.
            if (!CanUseCompanionBridge())
            {
                if (manualConnect)
                {
                    OnCompanionBridgeUnavailable.Invoke("Companion bridge is not eligible because another transport is active, connecting, or the URL is empty.");
                }
                return;
            }

            EnsureCompanionBridgeClient();
            // Already connected or connecting: nothing to start.
            if (CompanionBridgeClient == null || CompanionBridgeClient.IsConnected || CompanionBridgeClient.IsConnecting)
            {
                return;
            }

            // A pending delayed reconnect is cancelled so it cannot start a second connect on top
            // of this one.
            ClearCompanionBridgeReconnect();
            _companionBridgeManualDisconnect = false;
            CompanionBridgeClient.Connect(
                CompanionBridgeUrl,
                CompanionBridgePairingToken,
                CompanionBridgeConnectTimeoutSeconds);
        }

        /// <summary>
        /// Bridge eligibility, checked in order: play mode and an active component, a non-blank
        /// URL, no manual disconnect, no serial in any form (state, open port or running search),
        /// and no other transport connected or connecting. Only None or the bridge's own mode
        /// passes the final check.
        /// </summary>
        private bool CanUseCompanionBridge()
        {
            if (!Application.isPlaying || _isLifecycleShuttingDown || !isActiveAndEnabled)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(CompanionBridgeUrl))
            {
                return false;
            }
            if (_companionBridgeManualDisconnect)
            {
                return false;
            }
            if (deviceState == SELDEREX.API.DeviceState.SERIAL_STATE || IsSerialConnected || _serialAutoConnectTaskActive)
            {
                return false;
            }
            if (isConnected && activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                return false;
            }
            if (_isConnecting && activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                return false;
            }
            return activeTransportMode == SELDEREXConnectionTransportMode.None ||
                   activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket;
        }

        /// <summary>
        /// True only when the bridge is the selected mode and its socket is open; send, subscribe
        /// and disconnect use this to pick the bridge path.
        /// </summary>
        private bool IsUsingCompanionBridge()
        {
            return activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket &&
                   CompanionBridgeClient != null &&
                   CompanionBridgeClient.IsConnected;
        }

        /// <summary>
        /// Yields to a native transport: stops reconnects, marks the bridge as manually
        /// disconnected so its Closed callback schedules nothing, closes it and clears the bridge
        /// mode.
        /// </summary>
        private void StopCompanionBridgeForNativePath(string reason)
        {
            // Nothing to stop when no client exists and the bridge isn't the mode.
            if (CompanionBridgeClient == null && activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                return;
            }

            ClearCompanionBridgeReconnect();
            _companionBridgeManualDisconnect = true;
            CompanionBridgeClient?.Disconnect();
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                SetActiveTransportMode(SELDEREXConnectionTransportMode.None);
            }

            SELDEREXLog.Info(SELDEREXLogCategory.Connection, "Companion bridge stopped for native path. reason=" + reason, this);
        }

        /// <summary>
        /// Bridge socket opened. It is kept only when no other transport is connected or
        /// connecting; it then becomes the BLE-state transport and the session starts.
        /// </summary>
        private void OnCompanionBridgeClientConnected()
        {
            // A connection that completes after shutdown or disable is closed at once.
            if (_isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled)
            {
                CompanionBridgeClient?.Disconnect();
                return;
            }
            // Native BLE or serial got there first, so the bridge is closed and listeners are told
            // to stay native.
            if ((isConnected && activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket) ||
                _isConnecting ||
                IsSerialConnected)
            {
                CompanionBridgeClient?.Disconnect();
                OnCompanionBridgeFallbackToNative.Invoke();
                return;
            }

            _companionBridgeReconnectAttempt = 0;
            _companionBridgeManualDisconnect = false;
            // The bridge runs as BLE_STATE so InitConnected takes the BLE branch: queue hold,
            // ready-state wait and GATT subscriptions, which SubscribeToCharacteristic sends over
            // the bridge.
            deviceState = SELDEREX.API.DeviceState.BLE_STATE;
            _preferredTransport = SELDEREX.API.DeviceState.BLE_STATE;
            SetActiveTransportMode(SELDEREXConnectionTransportMode.CompanionWebSocket);
            InitConnected();
            OnCompanionBridgeConnected.Invoke();
        }

        /// <summary>
        /// Failed bridge connect: clears the bridge mode, reports the reason, and schedules a
        /// reconnect if the rules allow one.
        /// </summary>
        private void OnCompanionBridgeClientConnectionFailed(string reason)
        {
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                SetActiveTransportMode(SELDEREXConnectionTransportMode.None);
            }

            OnCompanionBridgeUnavailable.Invoke(string.IsNullOrWhiteSpace(reason)
                ? "Companion bridge unavailable."
                : reason);
            OnCompanionBridgeFallbackToNative.Invoke();
            ScheduleCompanionBridgeReconnect(reason);
        }

        /// <summary>
        /// Bridge socket closed: ends the session only when the bridge was the transport, then
        /// schedules a reconnect unless the close was manual.
        /// </summary>
        private void OnCompanionBridgeClientClosed(string reason)
        {
            OnCompanionBridgeDisconnected.Invoke();
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket)
            {
                QueueDisconnectReason(string.IsNullOrWhiteSpace(reason) ? "CompanionBridgeClosed" : reason);
                Disconnected();
            }

            if (!_companionBridgeManualDisconnect)
            {
                ScheduleCompanionBridgeReconnect(reason);
            }
        }

        /// <summary>
        /// Capped exponential backoff for bridge reconnects.
        /// </summary>
        private void ScheduleCompanionBridgeReconnect(string reason)
        {
            // Disabled reconnects, a manual disconnect or failed eligibility stop scheduling
            // outright.
            if (!EnableCompanionBridgeReconnect || _companionBridgeManualDisconnect || !CanUseCompanionBridge())
            {
                return;
            }

            // With the default 3 attempts, the fourth request logs and gives up until a manual
            // connect or retry resets the count.
            if (CompanionBridgeMaxReconnectAttempts > 0 &&
                _companionBridgeReconnectAttempt >= CompanionBridgeMaxReconnectAttempts)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Connection,
                    $"Companion bridge reconnect stopped after {_companionBridgeReconnectAttempt} attempts. lastReason={reason}",
                    this);
                return;
            }

            ClearCompanionBridgeReconnect();
            _companionBridgeReconnectAttempt++;
            // Worked example with 0.5 s initial and 8 s max and no attempt cap: attempts 1 to 6
            // wait 0.5, 1, 2, 4, 8 and 8 s.
            float delay = Mathf.Min(
                CompanionBridgeReconnectMaxDelaySeconds,
                CompanionBridgeReconnectInitialDelaySeconds * Mathf.Pow(2f, _companionBridgeReconnectAttempt - 1));
            // Realtime wait, so the backoff runs even when Time.timeScale is 0.
            _companionBridgeReconnectCoroutine = StartCoroutine(DelayedExecutionRealtime(delay, () =>
            {
                _companionBridgeReconnectCoroutine = null;
                // Eligibility is checked again when the timer fires, since a native or serial
                // connect may have started meanwhile.
                if (CanUseCompanionBridge())
                {
                    StartCompanionBridgeConnect(manualConnect: false);
                }
            }));
        }

        private void ClearCompanionBridgeReconnect()
        {
            if (_companionBridgeReconnectCoroutine != null)
            {
                StopCoroutine(_companionBridgeReconnectCoroutine);
                _companionBridgeReconnectCoroutine = null;
            }
        }

        /// <summary>
        /// Single write point for activeTransportMode; repeats of the current value raise nothing.
        /// </summary>
        private void SetActiveTransportMode(SELDEREXConnectionTransportMode nextMode)
        {
            if (activeTransportMode == nextMode)
            {
                return;
            }

            activeTransportMode = nextMode;
            OnActiveTransportChanged.Invoke(activeTransportMode);
        }

        /// <summary>
        /// Routes a bridge notification by characteristic: data goes to the message parser and
        /// resumes the queue, then ready state, error status and battery level, and anything else
        /// goes to the firmware response event.
        /// </summary>
        private void OnCompanionBridgeNotificationReceived(string characteristicUuid, byte[] payload)
        {
            // Notifications are dropped unless a bridge session is live.
            if (!isConnected ||
                activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket ||
                payload == null)
            {
                return;
            }

            // Raw listeners see every payload before it is routed.
            RaiseRawCharacteristicNotification(characteristicUuid, payload);
            // IsUuidMatch also accepts any UUID whose normalized text contains the short form, so
            // braces, case and dashes in the bridge's UUID make no difference.
            if (IsUuidMatch(characteristicUuid, ION_Sub_Characteristic, "6e400003"))
            {
                SELDEREXMessage.ReceiveMessage(payload);
                // Incoming data also ends the post-connect queue hold if it is still active.
                ResumeQueueFromSubscription("companion-data-notify");
            }
            else if (IsUuidMatch(characteristicUuid, ION_Sub_ReadyStateCharacteristic, "6e400005"))
            {
                OnDeviceReadyStateNotify(payload.ToList());
            }
            else if (IsUuidMatch(characteristicUuid, ION_Sub_ErrorCharacteristic, "6e400006"))
            {
                RaiseErrorUpdateResponse(payload);
            }
            else if (IsBatteryLevelCharacteristicUuid(characteristicUuid))
            {
                OnBatteryLevelNotify(payload);
            }
            else
            {
                // Unmatched characteristics fall through to OnFirmwareUpdateResponse.
                RaiseFirmwareUpdateResponse(payload);
            }
        }

        /// <summary>
        /// Write results are logged only; a failed write does not end the session.
        /// </summary>
        private void OnCompanionBridgeWriteResultReceived(int requestId, bool ok, string error)
        {
            if (ok)
            {
                SELDEREXLog.Verbose(SELDEREXLogCategory.Connection, $"Companion gatt.write.result ok id={requestId}", this);
            }
            else
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, $"Companion gatt.write.result failed id={requestId} error={error}", this);
            }
        }

        /// <summary>
        /// Successful reads are routed exactly like notifications, so they pass the same session
        /// and transport checks; failures are only logged.
        /// </summary>
        private void OnCompanionBridgeReadResultReceived(
            int requestId,
            bool ok,
            string characteristicUuid,
            byte[] payload,
            string error)
        {
            if (!ok)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection,
                    $"Companion gatt.read.result failed id={requestId} characteristic={characteristicUuid} error={error}",
                    this);
                return;
            }

            OnCompanionBridgeNotificationReceived(characteristicUuid, payload);
        }

        private void OnCompanionBridgeErrorReceived(int requestId, string error)
        {
            SELDEREXLog.Warning(SELDEREXLogCategory.Connection, $"Companion bridge error id={requestId} error={error}", this);
        }

        #region Connect Functions

        /// <summary>
        /// Per-frame housekeeping: reapplies changed inspector settings, flushes the deferred
        /// disconnect event, finishes a pending name-based BLE auto-connect, then runs serial stall
        /// revalidation and liveness in that order.
        /// </summary>
        void Update()
        {
            // Logging is reconfigured only on change, then snapshotted.
            if (PluginLogLevel != _previousPluginLogLevel || PluginLogCategories != _previousPluginLogCategories)
            {
                ApplyPluginLoggingSettings();
                _previousPluginLogLevel = PluginLogLevel;
                _previousPluginLogCategories = PluginLogCategories;
            }

            // Deferred disconnect events go out here, at most one per frame.
            FlushDeferredDisconnectNotificationIfReady();
            TryCompleteBleAutoConnectNameFallback();

            // Either serial toggle changing reapplies the whole transport preference once, then
            // both snapshots are updated.
            if (EnableSerial != _previousEnableSerial ||
                SerialAutoConnect != _previousSerialAutoConnect)
            {
                ApplySerialInspectorToggles();
                _previousEnableSerial = EnableSerial;
                _previousSerialAutoConnect = SerialAutoConnect;
            }

            if (SerialDebugLogging != _previousSerialDebugLogging)
            {
                ApplySerialDebugLoggingFlag();
                _previousSerialDebugLogging = SerialDebugLogging;
            }

            if (SerialRawBufferLogging != _previousSerialRawBufferLogging)
            {
                ApplySerialRawBufferLoggingFlag();
                _previousSerialRawBufferLogging = SerialRawBufferLogging;
            }

            if (SerialRawFileLogging != _previousSerialRawFileLogging)
            {
                ApplySerialRawFileLoggingFlag();
                _previousSerialRawFileLogging = SerialRawFileLogging;
            }

            // Any liveness field changing pushes the whole clamped set to the serial component
            // again.
            if (SerialLivenessEnabled != _previousSerialLivenessEnabled ||
                SerialNoDataGraceMs != _previousSerialNoDataGraceMs ||
                SerialProbeOnSilence != _previousSerialProbeOnSilence ||
                SerialProbeTimeoutMs != _previousSerialProbeTimeoutMs ||
                SerialMaxConsecutiveProbeFailures != _previousSerialMaxConsecutiveProbeFailures ||
                SerialAllowNeverTimeout != _previousSerialAllowNeverTimeout)
            {
                ApplySerialLivenessSettingsFlag();
                _previousSerialLivenessEnabled = SerialLivenessEnabled;
                _previousSerialNoDataGraceMs = SerialNoDataGraceMs;
                _previousSerialProbeOnSilence = SerialProbeOnSilence;
                _previousSerialProbeTimeoutMs = SerialProbeTimeoutMs;
                _previousSerialMaxConsecutiveProbeFailures = SerialMaxConsecutiveProbeFailures;
                _previousSerialAllowNeverTimeout = SerialAllowNeverTimeout;
            }

            // Stall revalidation runs before liveness; both return early unless a serial session
            // is live.
            UpdateSerialStallRevalidation();
            UpdateSerialLiveness();
        }

        /// <summary>
        /// Receives payloads from characteristics no other handler claims.
        /// </summary>
        public event Action<byte[]> OnFirmwareUpdateResponse;

        public void RaiseFirmwareUpdateResponse(byte[] data)
        {
            OnFirmwareUpdateResponse?.Invoke(data);
        }

        /// <summary>
        /// Skips blank UUIDs and null data; otherwise all raw listeners share one cloned array, so
        /// changes they make don't reach the caller's buffer.
        /// </summary>
        public void RaiseRawCharacteristicNotification(string characteristicUuid, byte[] data)
        {
            if (string.IsNullOrWhiteSpace(characteristicUuid) || data == null)
            {
                return;
            }

            byte[] copy = (byte[])data.Clone();
            RawCharacteristicNotificationReceived?.Invoke(characteristicUuid, copy);
        }

        public event Action<byte[]> OnErrorUpdateResponse;

        /// <summary>
        /// Records an error payload and fans it out. The stored copy and the version counter let
        /// pollers spot new payloads, and the BLE-only flag stops further error-status subscribe
        /// attempts.
        /// </summary>
        public void RaiseErrorUpdateResponse(byte[] data)
        {
            LatestErrorStatusBytes = data == null ? Array.Empty<byte>() : (byte[])data.Clone();
            ErrorStatusVersion++;
            if (deviceState == DeviceState.BLE_STATE)
            {
                bHasReceivedErrorStatusNotification = true;
            }
            // Listeners, including OnErrorBytesReceived added in Awake, get the caller's array
            // rather than the stored copy.
            OnErrorUpdateResponse?.Invoke(data);
        }

        /// <summary>
        /// Queues a protocol battery request only when the session is not BLE_STATE; BLE sessions,
        /// bridge included, rely on the battery characteristic instead.
        /// </summary>
        public void RequestBatteryLevel()
        {
            if (!ShouldUseProtocolBatteryFallback())
            {
                return;
            }

            SendData(MessageTypes.DEVICE_BATTERY_LEVEL_REQUEST);
        }

        /// <summary>
        /// Treats the first byte as a percentage; empty or null payloads are ignored.
        /// </summary>
        public void OnBatteryLevelNotify(IList<byte> data)
        {
            if (data == null || data.Count == 0)
            {
                return;
            }

            SetBatteryPercent(data[0], "ble-bas");
        }

        /// <summary>
        /// Clamps to 0-100 and raises both battery events only on change. Example: 120 is stored as
        /// 100, and a second 100 raises nothing.
        /// </summary>
        private void SetBatteryPercent(int percent, string source)
        {
            int clampedPercent = Mathf.Clamp(percent, 0, 100);
            if (LastBatteryPercent == clampedPercent)
            {
                return;
            }

            LastBatteryPercent = clampedPercent;
            SELDEREXLog.Info(SELDEREXLogCategory.Connection,
                $"Battery percent {clampedPercent}% via {source}.",
                this);
            OnBatteryPercentChanged.Invoke(clampedPercent);
            BatteryPercentChanged?.Invoke(clampedPercent);
        }

        /// <summary>
        /// Back to unknown without raising events, so the next reading, even a repeat of the old
        /// value, counts as a change.
        /// </summary>
        private void ClearBatteryPercentCache()
        {
            LastBatteryPercent = UnknownBatteryPercent;
        }

        private void OnDataReceived(string CharacteristicUUID, sbyte[] DataRecieved)
        {
            if (!isConnected)
            {
                return;
            }

            if (DataRecieved != null)
            {
                byte[] b = Array.ConvertAll(DataRecieved,
                                                new Converter<sbyte, byte>((sbyte s) => (byte)s));
                RaiseRawCharacteristicNotification(CharacteristicUUID, b);

                if (CharacteristicUUID == ION_Sub_Characteristic)
                {
                    SELDEREXMessage.ReceiveMessage(b);
                    SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, "Message Received Response", this);

                    //Priority Transmission
                    ResumeQueueFromSubscription("data-notify");
                }
                else if (CharacteristicUUID == ION_Sub_ErrorCharacteristic)
                {
                    RaiseErrorUpdateResponse(b);
                    SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, "Error Update Response", this);
                }
                else if (CharacteristicUUID == ION_Sub_ReadyStateCharacteristic)
                {
                    SELDEREXLog.Verbose(SELDEREXLogCategory.BLE, $"ReadyState Notification value: {b[0]}", this);
                    OnDeviceReadyStateNotify(b.ToList());
                }
                else if (IsBatteryLevelCharacteristicUuid(CharacteristicUUID))
                {
                    OnBatteryLevelNotify(b);
                }
                else
                {
                    RaiseFirmwareUpdateResponse(b);
                    SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, "Firmware Update Response", this);
                }
            }
        }

        /// <summary>
        /// Empty when the serial component is missing.
        /// </summary>
        public string[] GetAvailableSerialPorts()
        {
            if (_serialManager == null)
            {
                return Array.Empty<string>();
            }

            return _serialManager.GetAvailablePorts();
        }

        public string[] GetAvailableSupportedSerialPorts()
        {
            if (_serialManager == null)
            {
                return Array.Empty<string>();
            }

            return _serialManager.GetAvailableSupportedPorts();
        }

        /// <summary>
        /// Runs the search on the calling thread; from the main thread the game freezes until it
        /// ends.
        /// </summary>
        [Obsolete("AutoConnectSerial blocks the calling thread. Use AutoConnectSerialAsync or StartSerialAutoConnect instead.")]
        public bool AutoConnectSerial(int baudRate = 115200, bool logDetails = true)
        {
            return AutoConnectSerialBlocking(baudRate, logDetails, SerialProbeAllPortsOnAutoConnect);
        }

        /// <summary>
        /// Blocking auto-connect. It refuses while a background search runs, calls the serial
        /// component directly, and on success finalizes the session the same way the background
        /// path does.
        /// </summary>
        private bool AutoConnectSerialBlocking(int baudRate, bool logDetails, bool probeAllPorts)
        {
            OnConnectionAttemptStarted?.Invoke(SELDEREX.API.DeviceState.SERIAL_STATE, bleStyle, "serial_auto_connect");
            LastSerialAutoConnectFailureReason = string.Empty;

            // A background search in progress makes the blocking call fail with AlreadyRunning
            // rather than start a second search.
            if (_serialAutoConnectTaskActive)
            {
                LastSerialAutoConnectFailureReason = SerialFailureAlreadyRunning;
                if (logDetails)
                {
                    LogSerialDebug("Serial auto-connect is already running in the background.", force: true);
                }
                OnSerialAutoConnectFailed?.Invoke(LastSerialAutoConnectFailureReason);
                return false;
            }

            if (_serialManager == null)
            {
                LastSerialAutoConnectFailureReason = SerialFailureNativeUnavailable;
                if (logDetails)
                {
                    LogSerialDebug("Serial manager unavailable when attempting auto-connect.", force: true);
                }
                OnSerialAutoConnectFailed?.Invoke(LastSerialAutoConnectFailureReason);
                return false;
            }

            bool connected;
            try
            {
                connected = _serialManager.AutoConnect(baudRate, probeAllPorts);
            }
            catch (Exception ex)
            {
                connected = false;
                // An exception becomes the reason "SerialAutoConnectException:" plus its message.
                LastSerialAutoConnectFailureReason = $"SerialAutoConnectException:{ex.Message}";
                SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Synchronous serial auto-connect threw an exception: {ex}", this);
            }

            if (connected)
            {
                LastSerialAutoConnectFailureReason = string.Empty;
                FinalizeSerialAutoConnectSuccess(_serialManager.ActivePort, logDetails);
            }
            else
            {
                // Without an exception reason, the serial component's own reason is used, or the
                // generic failure.
                if (string.IsNullOrWhiteSpace(LastSerialAutoConnectFailureReason))
                {
                    LastSerialAutoConnectFailureReason = ResolveSerialAutoConnectFailureReason();
                }

                if (logDetails)
                {
                    LogSerialDebug($"Serial auto-connect failed: {LastSerialAutoConnectFailureReason}.", force: true);
                }
                OnSerialAutoConnectFailed?.Invoke(LastSerialAutoConnectFailureReason);
            }

            return connected;
        }

        /// <summary>
        /// Background auto-connect with the inspector's probe-all setting; failures are reported
        /// but neither reset serial settings nor trigger BLE fallback.
        /// </summary>
        public System.Threading.Tasks.Task<bool> AutoConnectSerialAsync(int baudRate = 115200, bool logDetails = true)
        {
            return AutoConnectSerialAsync(baudRate, logDetails, SerialProbeAllPortsOnAutoConnect);
        }

        public System.Threading.Tasks.Task<bool> AutoConnectSerialAsync(int baudRate, bool logDetails, bool probeAllPorts)
        {
            return StartSerialAutoConnectAttempt(
                baudRate,
                logDetails,
                "serial_auto_connect_async",
                false,
                false,
                probeAllPorts);
        }

        /// <summary>
        /// Fire-and-forget form; the result surfaces through InitConnected or
        /// OnSerialAutoConnectFailed.
        /// </summary>
        public void StartSerialAutoConnect()
        {
            _ = AutoConnectSerialAsync();
        }

        /// <summary>
        /// Marks the session as serial, names it after the port when known, and hands over to
        /// InitConnected.
        /// </summary>
        private void FinalizeSerialAutoConnectSuccess(string activePort, bool logDetails)
        {
            deviceState = SELDEREX.API.DeviceState.SERIAL_STATE;
            _preferredTransport = SELDEREX.API.DeviceState.SERIAL_STATE;

            if (!string.IsNullOrWhiteSpace(activePort))
            {
                activeDeviceName = activePort;
            }

            if (logDetails)
            {
                LogSerialDebug($"Serial auto-connect succeeded: {activeDeviceName}.", force: false);
            }

            InitConnected();
        }

        /// <summary>
        /// Shared serial auto-connect driver. Only SerialManager.AutoConnect runs on a worker
        /// thread; its outcome is posted to the main thread, where CompleteSerialAutoConnectAttempt
        /// applies it. The returned Task resolves true only for a live connection.
        /// </summary>
        private System.Threading.Tasks.Task<bool> StartSerialAutoConnectAttempt(
            int baudRate,
            bool logDetails,
            string context,
            bool resetTransportOnFailure,
            bool allowBleFallback,
            bool probeAllPorts)
        {
            // Inactive or shutting down: resolves false without starting anything.
            if (_isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled)
            {
                return System.Threading.Tasks.Task.FromResult(false);
            }

            // Callers during a running search share its Task, even if they passed different
            // options; only the first caller's options apply.
            if (_serialAutoConnectTaskActive)
            {
                LogSerialDebug($"Serial auto-connect is already running; reusing the active attempt for '{context}'.", force: false);
                return _serialAutoConnectCompletion?.Task ?? System.Threading.Tasks.Task.FromResult(false);
            }

            // RunContinuationsAsynchronously keeps awaiting code from running inside TrySetResult,
            // in the middle of the completion handler's state changes.
            var completion = new System.Threading.Tasks.TaskCompletionSource<bool>(
                System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            _serialAutoConnectCompletion = completion;
            LastSerialAutoConnectFailureReason = string.Empty;

            // No serial component: the attempt completes at once through the regular failure path,
            // so reason, reset and fallback handling match a real failure.
            if (_serialManager == null)
            {
                OnConnectionAttemptStarted?.Invoke(SELDEREX.API.DeviceState.SERIAL_STATE, bleStyle, context);
                int immediateAttemptId = ++_serialAutoConnectAttemptId;
                // Marked active so CompleteSerialAutoConnectAttempt clears it through the same
                // shared-completion check.
                _serialAutoConnectTaskActive = true;
                CompleteSerialAutoConnectAttempt(
                    immediateAttemptId,
                    connected: false,
                    error: null,
                    completion,
                    logDetails,
                    context,
                    resetTransportOnFailure,
                    allowBleFallback);
                return completion.Task;
            }

            // Port already open: finalize and resolve true with no search and no
            // OnConnectionAttemptStarted.
            if (_serialManager.IsConnected)
            {
                FinalizeSerialAutoConnectSuccess(_serialManager.ActivePort, logDetails);
                _serialAutoConnectCompletion = null;
                completion.TrySetResult(true);
                return completion.Task;
            }

            OnConnectionAttemptStarted?.Invoke(SELDEREX.API.DeviceState.SERIAL_STATE, bleStyle, context);
            // Attempt number captured before the worker starts, so a later cancel or disable can
            // be detected when the result comes back.
            int attemptId = ++_serialAutoConnectAttemptId;
            _serialAutoConnectTaskActive = true;
            LogSerialDebug($"Starting background serial auto-connect (context: {context}).", force: false);

            // The worker thread only calls AutoConnect; every Unity call and state change waits
            // for the main-thread callback.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                bool connected = false;
                Exception error = null;
                try
                {
                    connected = _serialManager.AutoConnect(baudRate, probeAllPorts);
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                // Unity objects may only be touched on the main thread, so the result is
                // marshalled through the dispatcher.
                MainThreadDispatcher.ExecuteOnMainThread(() =>
                {
                    CompleteSerialAutoConnectAttempt(
                        attemptId,
                        connected,
                        error,
                        completion,
                        logDetails,
                        context,
                        resetTransportOnFailure,
                        allowBleFallback);
                });
            });

            return completion.Task;
        }

        /// <summary>
        /// Applies a finished search on the main thread: discards stale results, finalizes a
        /// success, or records the failure and then reports it, resets to BLE, or signals BLE
        /// fallback as the flags require.
        /// </summary>
        private void CompleteSerialAutoConnectAttempt(
            int attemptId,
            bool connected,
            Exception error,
            System.Threading.Tasks.TaskCompletionSource<bool> completion,
            bool logDetails,
            string context,
            bool resetTransportOnFailure,
            bool allowBleFallback)
        {
            // Only the attempt that owns the shared completion clears the running flag, so a stale
            // callback cannot release a newer search.
            if (ReferenceEquals(_serialAutoConnectCompletion, completion))
            {
                _serialAutoConnectTaskActive = false;
                _serialAutoConnectCompletion = null;
            }

            // Stale result: cancelled, superseded, disabled or out of play mode. A port it managed
            // to open is closed and the Task resolves false.
            if (attemptId != _serialAutoConnectAttemptId ||
                _isLifecycleShuttingDown ||
                !Application.isPlaying ||
                !isActiveAndEnabled)
            {
                if (connected && _serialManager != null)
                {
                    _serialManager.Disconnect();
                }
                completion?.TrySetResult(false);
                return;
            }

            if (error != null)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Serial auto-connect from '{context}' threw an exception: {error}", this);
            }

            if (connected)
            {
                LastSerialAutoConnectFailureReason = string.Empty;
                string serialActivePort = _serialManager != null ? _serialManager.ActivePort : activeDeviceName;
                FinalizeSerialAutoConnectSuccess(serialActivePort, logDetails);
                completion?.TrySetResult(true);
                return;
            }

            // Reason preference: exception message, then the serial component's reason, then the
            // generic failure.
            string reason = error != null
                ? $"SerialAutoConnectException:{error.Message}"
                : ResolveSerialAutoConnectFailureReason();
            LastSerialAutoConnectFailureReason = reason;
            SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Serial auto-connect from '{context}' failed: {reason}.", this);
            if (logDetails)
            {
                LogSerialDebug($"Serial auto-connect from '{context}' failed: {reason}.", force: true);
            }

            // The port is closed on every failure so a half-opened adapter does not keep
            // IsSerialConnected true.
            if (_serialManager != null)
            {
                _serialManager.Disconnect();
            }

            // Plain attempts only report the failure; serial settings stay as they were.
            if (!resetTransportOnFailure)
            {
                OnSerialAutoConnectFailed?.Invoke(reason);
                completion?.TrySetResult(false);
                return;
            }

            // Global attempts switch serial off in both fields and snapshots, so Update will not
            // re-run the inspector path and restart serial.
            EnableSerial = false;
            SerialAutoConnect = false;
            _previousEnableSerial = EnableSerial;
            _previousSerialAutoConnect = SerialAutoConnect;

            ApplyPreferredTransport(
                SELDEREX.API.DeviceState.BLE_STATE,
                allowBleFallback ? "GlobalAutoConnectFallback" : "GlobalAutoConnectSerialOnlyFailed");

            // Serial-only global attempts report the failure; with fallback allowed the failure
            // event is not raised and HandleBLEOnGlobalConnect fires instead.
            if (!allowBleFallback)
            {
                OnSerialAutoConnectFailed?.Invoke(reason);
                completion?.TrySetResult(false);
                return;
            }

            // The Task still resolves false, because no connection was made here.
            HandleBLEOnGlobalConnect?.Invoke();
            completion?.TrySetResult(false);
        }

        /// <summary>
        /// Failure reason lookup: NativeUnavailable without a serial component, the component's own
        /// non-blank reason, else the generic failure.
        /// </summary>
        private string ResolveSerialAutoConnectFailureReason()
        {
            if (_serialManager == null)
            {
                return SerialFailureNativeUnavailable;
            }

            string nativeReason = _serialManager.LastAutoConnectFailureReason;
            if (!string.IsNullOrWhiteSpace(nativeReason))
            {
                return nativeReason;
            }

            return SerialFailureAutoConnectFailed;
        }

        /// <summary>
        /// Applies the two serial inspector toggles: off means close any port and prefer BLE, on
        /// means prefer serial and, in play mode, let a search start if SerialAutoConnect allows
        /// it.
        /// </summary>
        private void ApplySerialInspectorToggles(bool initializing = false)
        {
            string context = initializing ? "InspectorInit" : "Inspector";
            if (!initializing)
            {
                LogSerialDebug($"Inspector toggles -> EnableSerial={EnableSerial}, SerialAutoConnect={SerialAutoConnect}, playing={Application.isPlaying}.", force: false);
            }

            if (!EnableSerial)
            {
                LogSerialDebug("Serial disabled via inspector; tearing down active serial session if any.", force: false);
                if (Application.isPlaying && _serialManager != null)
                {
                    _serialManager.Disconnect();
                }
                ApplyPreferredTransport(SELDEREX.API.DeviceState.BLE_STATE, context, allowAutoConnect: false);
                LogSerialDebug("Serial disabled; returning to BLE state.");
                return;
            }

            bool allowInspectorAutoConnect = Application.isPlaying;
            ApplyPreferredTransport(SELDEREX.API.DeviceState.SERIAL_STATE, context, allowAutoConnect: allowInspectorAutoConnect);
        }

        /// <summary>
        /// Resolution table: EnableSerial true gives SERIAL_STATE for any request; with it false, a
        /// SERIAL_STATE request becomes BLE_STATE and every other request passes through unchanged.
        /// </summary>
        private SELDEREX.API.DeviceState ResolvePreferredTransport(SELDEREX.API.DeviceState requested)
        {
            if (EnableSerial)
            {
                return SELDEREX.API.DeviceState.SERIAL_STATE;
            }

            if (requested == SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                return SELDEREX.API.DeviceState.BLE_STATE;
            }

            return requested;
        }

        /// <summary>
        /// Records the resolved preference and moves deviceState to it, stopping scans and the
        /// bridge when moving to serial; a serial search may start only when allowAutoConnect and
        /// MaybeAutoConnectSerial's own conditions agree.
        /// </summary>
        private void ApplyPreferredTransport(SELDEREX.API.DeviceState requested, string context, bool allowAutoConnect = true)
        {
            SELDEREX.API.DeviceState resolved = ResolvePreferredTransport(requested);
            _preferredTransport = resolved;

            // Already in the resolved state: nothing to switch, though serial may still start a
            // search.
            if (deviceState == resolved)
            {
                if (resolved == SELDEREX.API.DeviceState.SERIAL_STATE && allowAutoConnect)
                {
                    MaybeAutoConnectSerial(context);
                }
                return;
            }

            if (resolved == SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                LogSerialDebug($"Switching transport to Serial (context: {context}).", force: false);
                // Serial and the bridge exclude each other, so any bridge session is closed before
                // the switch.
                StopCompanionBridgeForNativePath($"Preferred transport switched to Serial ({context}).");
                deviceState = SELDEREX.API.DeviceState.SERIAL_STATE;
                StopScan();

                if (allowAutoConnect)
                {
                    MaybeAutoConnectSerial(context);
                }
            }
            else
            {
                if (deviceState == SELDEREX.API.DeviceState.SERIAL_STATE)
                {
                    LogSerialDebug($"Switching transport to BLE (context: {context}).", force: false);
                }

                // Every non-serial result lands in BLE_STATE here; a Serial transport mode drops
                // to None, while NativeBle and bridge modes are left alone.
                deviceState = SELDEREX.API.DeviceState.BLE_STATE;
                if (activeTransportMode == SELDEREXConnectionTransportMode.Serial)
                {
                    SetActiveTransportMode(SELDEREXConnectionTransportMode.None);
                }
            }
        }

        /// <summary>
        /// Quiet background search used by the preference logic; it needs play mode, an active
        /// component, SerialAutoConnect, a serial component without an open port, and no search
        /// already running. Failures keep the serial settings and do not fall back to BLE.
        /// </summary>
        private void MaybeAutoConnectSerial(string context)
        {
            if (_isLifecycleShuttingDown || !isActiveAndEnabled)
            {
                return;
            }

            if (!Application.isPlaying)
            {
                return;
            }

            if (!SerialAutoConnect)
            {
                return;
            }

            if (_serialManager == null || _serialManager.IsConnected || _serialAutoConnectTaskActive)
            {
                return;
            }

            LogSerialDebug("Serial auto-connect conditions met.", force: false);
            StartSerialAutoConnectAttempt(
                baudRate: 115200,
                logDetails: false,
                context: context,
                resetTransportOnFailure: false,
                allowBleFallback: false,
                probeAllPorts: SerialProbeAllPortsOnAutoConnect);
        }

        /// <summary>
        /// Public transport switch. Serial turns EnableSerial on and, if asked, starts a logged
        /// search whatever SerialAutoConnect says; BLE turns EnableSerial off and closes an open
        /// port first.
        /// </summary>
        public void SetPreferredTransport(SELDEREX.API.DeviceState preferred, bool autoConnectSerial = true)
        {
            if (preferred == SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                EnableSerial = true;
                _previousEnableSerial = EnableSerial;
                // allowAutoConnect is false so the explicit attempt below is the only one started.
                ApplyPreferredTransport(SELDEREX.API.DeviceState.SERIAL_STATE, "SetPreferredTransport", allowAutoConnect: false);
                if (autoConnectSerial)
                {
                    StartSerialAutoConnectAttempt(
                        115200,
                        true,
                        "SetPreferredTransport",
                        false,
                        false,
                        SerialProbeAllPortsOnAutoConnect);
                }
            }
            else
            {
                EnableSerial = false;
                _previousEnableSerial = EnableSerial;
                if (_serialManager != null && _serialManager.IsConnected)
                {
                    _serialManager.Disconnect();
                }
                ApplyPreferredTransport(SELDEREX.API.DeviceState.BLE_STATE, "SetPreferredTransport");
            }

            // Snapshots resynced so the next Update treats these fields as applied.
            _previousSerialAutoConnect = SerialAutoConnect;
            _previousSerialDebugLogging = SerialDebugLogging;
            _previousSerialRawBufferLogging = SerialRawBufferLogging;
            _previousSerialRawFileLogging = SerialRawFileLogging;
        }

        /// <summary>
        /// Pushes SerialDebugLogging to the serial component; at startup only an enabled flag is
        /// logged.
        /// </summary>
        private void ApplySerialDebugLoggingFlag(bool initializing = false)
        {
            if (_serialManager != null)
            {
                _serialManager.DebugLogging = SerialDebugLogging;
            }

            if (initializing)
            {
                if (SerialDebugLogging)
                    SELDEREXLog.Info(SELDEREXLogCategory.Serial, "Debug logging enabled.", this);
                return;
            }

            string state = SerialDebugLogging ? "enabled" : "disabled";
            SELDEREXLog.Info(SELDEREXLogCategory.Serial, $"Debug logging {state}.", this);
        }

        private void ApplySerialRawBufferLoggingFlag(bool initializing = false)
        {
            if (_serialManager != null)
            {
                _serialManager.RawBufferLogging = SerialRawBufferLogging;
            }

            if (initializing)
            {
                return;
            }

            string state = SerialRawBufferLogging ? "enabled" : "disabled";
            SELDEREXLog.Info(SELDEREXLogCategory.Serial, $"Raw buffer logging {state}.", this);
        }

        private void ApplySerialRawFileLoggingFlag(bool initializing = false)
        {
            if (_serialManager != null)
            {
                _serialManager.RawFileLogging = SerialRawFileLogging;
            }

            if (initializing)
            {
                return;
            }

            string state = SerialRawFileLogging ? "enabled" : "disabled";
            SELDEREXLog.Info(SELDEREXLogCategory.Serial, $"Raw file logging {state}.", this);
        }

        /// <summary>
        /// Clamps the liveness settings, pushes grace and probe timeout to the serial component's
        /// heartbeat watchdog, and resets local tracking when liveness is off. Example: grace 0
        /// with SerialAllowNeverTimeout gives neverTimeout true, so the watchdog is disabled and
        /// the log shows "never (debug override)".
        /// </summary>
        private void ApplySerialLivenessSettingsFlag(bool initializing = false)
        {
            int grace = Math.Max(0, SerialNoDataGraceMs);
            int probeTimeout = Math.Max(250, SerialProbeTimeoutMs);
            // maxProbeFailures and stallThreshold are clamped here only for the log line; the
            // Update checks clamp them again themselves.
            int maxProbeFailures = Math.Max(1, SerialMaxConsecutiveProbeFailures);
            int stallThreshold = Math.Max(250, SerialStallThresholdMs);
            bool neverTimeout = SerialAllowNeverTimeout && grace <= 0;

            if (_serialManager != null)
            {
                _serialManager.HeartbeatWatchdogEnabled = SerialLivenessEnabled && !neverTimeout;
                _serialManager.HeartbeatStartupGraceMs = grace;
                _serialManager.HeartbeatTimeoutMs = probeTimeout;
            }

            if (!SerialLivenessEnabled || neverTimeout)
            {
                ResetSerialLivenessTracking();
            }

            if (initializing)
                return;

            string state = SerialLivenessEnabled ? "enabled" : "disabled";
            string graceLabel = neverTimeout ? "never (debug override)" : $"{grace}ms";
            SELDEREXLog.Info(
                SELDEREXLogCategory.Serial,
                $"Liveness {state}. grace={graceLabel}, probeTimeout={probeTimeout}ms, maxProbeFailures={maxProbeFailures}, probeOnSilence={SerialProbeOnSilence}, stallRevalidate={SerialRevalidateAfterStall}, stallThreshold={stallThreshold}ms.",
                this);
        }

        /// <summary>
        /// Clears the transport-mismatch timers used by UpdateSerialLiveness.
        /// </summary>
        private void ResetTransportMismatchTracking()
        {
            _serialTransportLostSinceRealtime = -1f;
            _serialLastProbeSentRealtime = -1f;
            _serialConsecutiveProbeFailures = 0;
        }

        /// <summary>
        /// Clears the stall-revalidation state used by UpdateSerialStallRevalidation.
        /// </summary>
        private void ResetSerialSessionRevalidation()
        {
            _serialSessionRevalidationActive = false;
            _serialSessionLastProbeRealtime = -1f;
            _serialSessionProbeAttempts = 0;
        }

        /// <summary>
        /// Stamps inbound activity; during a stall revalidation, activity at or after the latest
        /// probe ends it as a success.
        /// </summary>
        private void NoteSerialInboundActivity()
        {
            _serialLastInboundRealtime = Time.realtimeSinceStartup;
            if (_serialSessionRevalidationActive &&
                _serialSessionLastProbeRealtime >= 0f &&
                _serialLastInboundRealtime >= _serialSessionLastProbeRealtime)
            {
                LogSerialDebug("Serial session revalidation succeeded after receiving inbound data.");
                ResetSerialSessionRevalidation();
            }
        }

        /// <summary>
        /// Public hook for inbound serial data; ignored outside SERIAL_STATE.
        /// </summary>
        public void NotifySerialInboundActivity()
        {
            if (deviceState != SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                return;
            }

            NoteSerialInboundActivity();
        }

        private void ResetSerialLivenessTracking()
        {
            ResetTransportMismatchTracking();
            ResetSerialSessionRevalidation();
            _serialLastInboundRealtime = -1f;
        }

        /// <summary>
        /// Detects main-thread stalls from the realtime gap between Updates and, after one,
        /// confirms the serial session is still alive by probing with DEVICE_STATE_REQUEST until
        /// inbound data arrives or the probes run out.
        /// </summary>
        private void UpdateSerialStallRevalidation()
        {
            float now = Time.realtimeSinceStartup;
            if (_serialLastUpdateRealtime < 0f)
            {
                _serialLastUpdateRealtime = now;
                return;
            }

            // dt is the gap since the previous Update; the time is recorded before any early
            // return, so the next gap is always measured from this frame.
            float dt = now - _serialLastUpdateRealtime;
            _serialLastUpdateRealtime = now;

            // Any condition that rules revalidation out also resets it, so a stale revalidation
            // cannot resume later.
            if (!SerialLivenessEnabled || !SerialRevalidateAfterStall)
            {
                ResetSerialSessionRevalidation();
                return;
            }

            if (!Application.isPlaying || !isActiveAndEnabled || _isLifecycleShuttingDown)
            {
                ResetSerialSessionRevalidation();
                return;
            }

            if (!isConnected || _isConnecting || deviceState != SELDEREX.API.DeviceState.SERIAL_STATE || _serialManager == null)
            {
                ResetSerialSessionRevalidation();
                return;
            }

            if (!_serialManager.IsConnected)
            {
                ResetSerialSessionRevalidation();
                return;
            }

            int stallThreshold = Math.Max(250, SerialStallThresholdMs);
            float dtMs = dt * 1000f;

            // Example with the 1000 ms threshold: a 1400 ms gap starts revalidation, a 900 ms gap
            // does not. A further stall during revalidation doesn't restart it.
            if (!_serialSessionRevalidationActive && dtMs >= stallThreshold)
            {
                _serialSessionRevalidationActive = true;
                _serialSessionLastProbeRealtime = -1f;
                _serialSessionProbeAttempts = 0;
                LogSerialDebug($"Main-thread stall detected ({dtMs:0}ms); starting serial session revalidation.");
            }

            if (!_serialSessionRevalidationActive)
            {
                return;
            }

            // Inbound data stamped at or after the latest probe proves the session alive.
            if (_serialSessionLastProbeRealtime >= 0f && _serialLastInboundRealtime >= _serialSessionLastProbeRealtime)
            {
                LogSerialDebug("Serial session revalidation succeeded.");
                ResetSerialSessionRevalidation();
                return;
            }

            int probeTimeout = Math.Max(250, SerialProbeTimeoutMs);
            int maxProbeFailures = Math.Max(1, SerialMaxConsecutiveProbeFailures);

            // The first probe goes out on the same frame the stall is detected.
            if (_serialSessionLastProbeRealtime < 0f)
            {
                _serialSessionProbeAttempts = 1;
                _serialSessionLastProbeRealtime = now;
                LogSerialDebug($"Serial stall revalidation probe {_serialSessionProbeAttempts}/{maxProbeFailures} -> DEVICE_STATE_REQUEST.");
                // The (byte[]) cast selects the byte-array SendData overload; a bare null would be
                // ambiguous with the string overload.
                SendData(SELDEREX.API.MessageTypes.DEVICE_STATE_REQUEST, -1, (byte[])null, false);
                return;
            }

            // Waits out the probe timeout before judging the probe.
            if ((now - _serialSessionLastProbeRealtime) * 1000f < probeTimeout)
            {
                return;
            }

            // Example with defaults (3000 ms, 2 probes): probe 1 at t, probe 2 at t+3 s, and a
            // forced disconnect at t+6 s if no inbound data has arrived.
            if (_serialSessionProbeAttempts >= maxProbeFailures)
            {
                SELDEREXLog.Warning(
                    SELDEREXLogCategory.Serial,
                    $"Serial session revalidation timed out after stall ({maxProbeFailures} probes); forcing disconnect.",
                    this);
                ResetSerialSessionRevalidation();
                // Reason stored first so Disconnected records it.
                QueueDisconnectReason("SerialStallRevalidationTimeout");
                Disconnect();
                return;
            }

            _serialSessionProbeAttempts += 1;
            _serialSessionLastProbeRealtime = now;
            LogSerialDebug($"Serial stall revalidation probe {_serialSessionProbeAttempts}/{maxProbeFailures} -> DEVICE_STATE_REQUEST.");
            SendData(SELDEREX.API.MessageTypes.DEVICE_STATE_REQUEST, -1, (byte[])null, false);
        }

        /// <summary>
        /// Handles a mismatch where isConnected says serial but the serial component reports the
        /// port closed: a grace period, then probes or an immediate disconnect. Any frame where the
        /// port reports open again clears the mismatch.
        /// </summary>
        private void UpdateSerialLiveness()
        {
            if (!SerialLivenessEnabled)
            {
                ResetSerialLivenessTracking();
                return;
            }

            if (!Application.isPlaying || !isActiveAndEnabled || _isLifecycleShuttingDown)
            {
                ResetSerialLivenessTracking();
                return;
            }

            if (!isConnected || _isConnecting || deviceState != SELDEREX.API.DeviceState.SERIAL_STATE || _serialManager == null)
            {
                ResetSerialLivenessTracking();
                return;
            }

            // Port reports open again: mismatch timers reset, and a later mismatch starts a new
            // grace period.
            if (_serialManager.IsConnected)
            {
                ResetTransportMismatchTracking();
                return;
            }

            float now = Time.realtimeSinceStartup;

            // The first frame of a mismatch only starts the grace clock.
            if (_serialTransportLostSinceRealtime < 0f)
            {
                _serialTransportLostSinceRealtime = now;
                _serialLastProbeSentRealtime = -1f;
                _serialConsecutiveProbeFailures = 0;
                LogSerialDebug("Serial liveness mismatch detected; entering grace period.");
                return;
            }

            int grace = Math.Max(0, SerialNoDataGraceMs);
            // With grace 0 and SerialAllowNeverTimeout set, the mismatch is tolerated
            // indefinitely; with grace 0 alone it goes straight to probing or disconnect.
            if (grace <= 0)
            {
                if (SerialAllowNeverTimeout)
                {
                    return;
                }
            }

            if (grace > 0 && (now - _serialTransportLostSinceRealtime) * 1000f < grace)
            {
                return;
            }

            // Without probing, the end of the grace period forces the disconnect.
            if (!SerialProbeOnSilence)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Serial, "Serial liveness grace exceeded; forcing disconnect.", this);
                QueueDisconnectReason("SerialLivenessGraceExceeded");
                Disconnect();
                return;
            }

            int probeTimeout = Math.Max(250, SerialProbeTimeoutMs);
            int maxProbeFailures = Math.Max(1, SerialMaxConsecutiveProbeFailures);

            // First probe right after the grace period.
            if (_serialLastProbeSentRealtime < 0f)
            {
                _serialLastProbeSentRealtime = now;
                LogSerialDebug("Serial liveness probe -> DEVICE_STATE_REQUEST.");
                SendData(SELDEREX.API.MessageTypes.DEVICE_STATE_REQUEST, -1, (byte[])null, false);
                return;
            }

            if ((now - _serialLastProbeSentRealtime) * 1000f < probeTimeout)
            {
                return;
            }

            // Example with defaults (grace 3000 ms, probe 3000 ms, 2 failures): mismatch at t,
            // probe at t+3 s, second probe at t+6 s with failures at 1, disconnect at t+9 s with
            // failures at 2.
            _serialConsecutiveProbeFailures += 1;
            if (_serialConsecutiveProbeFailures >= maxProbeFailures)
            {
                SELDEREXLog.Warning(
                    SELDEREXLogCategory.Serial,
                    $"Serial liveness probes exhausted ({_serialConsecutiveProbeFailures}/{maxProbeFailures}); forcing disconnect.",
                    this);
                QueueDisconnectReason("SerialLivenessProbeExhausted");
                Disconnect();
                return;
            }

            _serialLastProbeSentRealtime = now;
            // The log shows the number of the probe being sent, one more than the failures
            // counted.
            LogSerialDebug($"Serial liveness probe retry {(_serialConsecutiveProbeFailures + 1)}/{maxProbeFailures} -> DEVICE_STATE_REQUEST.");
            SendData(SELDEREX.API.MessageTypes.DEVICE_STATE_REQUEST, -1, (byte[])null, false);
        }

        /// <summary>
        /// force writes at Info even with SerialDebugLogging off; otherwise messages appear only
        /// with debug logging on, at Verbose.
        /// </summary>
        private void LogSerialDebug(string message, bool force = false)
        {
            if (!force && !SerialDebugLogging)
            {
                return;
            }

            if (force)
                SELDEREXLog.Info(SELDEREXLogCategory.Serial, message, this);
            else
                SELDEREXLog.Verbose(SELDEREXLogCategory.Serial, message, this);
        }

        /// <summary>
        /// Debug-only description of an enqueued packet; tube -1 shows as "--", and a string
        /// payload is cut to 64 characters.
        /// </summary>
        private void MaybeLogSerialEnqueue(SELDEREX.API.MessageTypes messageType, int tube, byte[] payload, byte[] packet, string stringPayload = null)
        {
            if (!SerialDebugLogging)
            {
                return;
            }

            var builder = new System.Text.StringBuilder();
            builder.Append("Enqueue -> message=");
            builder.Append(messageType);
            builder.Append(" tube=");
            builder.Append(tube >= 0 ? tube.ToString() : "--");
            builder.Append(" payloadBytes=");
            builder.Append(payload != null ? payload.Length : 0);

            if (payload != null && payload.Length > 0)
            {
                builder.Append(" payload=");
                builder.Append(FormatBytesHex(payload));
            }

            if (!string.IsNullOrEmpty(stringPayload))
            {
                builder.Append(" text=\"");
                builder.Append(TruncateForLog(stringPayload));
                builder.Append("\"");
            }

            if (packet != null && packet.Length > 0)
            {
                builder.Append(" packet=");
                builder.Append(FormatBytesHex(packet));
            }

            builder.Append(" transport=");
            builder.Append(deviceState == SELDEREX.API.DeviceState.SERIAL_STATE ? "Serial" : deviceState.ToString());

            LogSerialDebug(builder.ToString());
        }

        /// <summary>
        /// BitConverter gives uppercase dash-separated pairs such as "0A-FF", independent of
        /// culture.
        /// </summary>
        private static string FormatBytesHex(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return "(empty)";
            }

            // Use BitConverter for culture-invariant formatting (hex)
            return BitConverter.ToString(data);
        }

        /// <summary>
        /// Example: a 70-character value becomes its first 61 characters plus "...", 64 in all.
        /// </summary>
        private static string TruncateForLog(string value, int maxLength = 64)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, maxLength - 3) + "...";
        }

        /// <summary>
        /// Function to get Device Name Connected
        /// </summary>
        public string GetDeviceName()
        {
            // Name source in priority order: bridge device name, open serial port, Windows BLE
            // name; activeDeviceName fills in when the first two return null, and for the last
            // only when no Windows manager exists.
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket && CompanionBridgeClient != null)
            {
                return CompanionBridgeClient.DeviceName ?? activeDeviceName;
            }

            if (deviceState == SELDEREX.API.DeviceState.SERIAL_STATE && _serialManager != null && _serialManager.IsConnected)
            {
                return _serialManager.ActivePort ?? activeDeviceName;
            }

            return WinBLEManager != null ? WinBLEManager.ConnectedDevicesName : activeDeviceName;
        }

        /// <summary>
        /// True during a native BLE attempt or a background serial search.
        /// </summary>
        public bool IsConnectingInProgress()
        {
            return _isConnecting || _serialAutoConnectTaskActive;
        }

        /// <summary>
        /// Remembers a BLE device to reconnect to, by ID, by name or both, and starts Init in
        /// BLE_STATE; discovered devices are then matched by TryAutoConnectDiscoveredDevice.
        /// Returns false when connected, connecting, or when both values are blank.
        /// </summary>
        public bool BeginBleAutoConnectToDevice(
            string targetDeviceId,
            string targetDeviceName,
            BLEConnectionStyle connectionStyle = BLEConnectionStyle.SCAN)
        {
            if (isConnected || _isConnecting)
            {
                return false;
            }

            string normalizedId = string.IsNullOrWhiteSpace(targetDeviceId) ? string.Empty : targetDeviceId.Trim();
            string normalizedName = string.IsNullOrWhiteSpace(targetDeviceName) ? string.Empty : targetDeviceName.Trim();
            if (string.IsNullOrEmpty(normalizedId) && string.IsNullOrEmpty(normalizedName))
            {
                return false;
            }

            // Name candidates from an earlier target are dropped before storing the new one.
            ResetBleAutoConnectNameFallback();
            _bleAutoConnectTargetDeviceId = normalizedId;
            _bleAutoConnectTargetDeviceName = normalizedName;
            _bleAutoConnectTargetActive = true;
            // Lets the Init below keep the target it would otherwise clear.
            _preserveBleAutoConnectTargetForNextInit = true;
            // true is returned even if Init then fails and raises OnBLEInitError, or resolves to
            // serial because EnableSerial is set.
            Init(SELDEREX.API.DeviceState.BLE_STATE, connectionStyle);
            return true;
        }

        /// <summary>
        /// Forgets the saved target and any pending name candidates.
        /// </summary>
        public void ClearBleAutoConnectTarget()
        {
            _bleAutoConnectTargetActive = false;
            _preserveBleAutoConnectTargetForNextInit = false;
            _bleAutoConnectTargetDeviceId = string.Empty;
            _bleAutoConnectTargetDeviceName = string.Empty;
            ResetBleAutoConnectNameFallback();
        }

        public string GetConnectingDeviceId()
        {
            return _connectingDeviceId;
        }

        /// <summary>
        /// ID source in priority order: bridge device ID, open serial port, Windows BLE selected
        /// ID; null when no Windows manager exists.
        /// </summary>
        public string GetActiveDeviceId()
        {
            if (activeTransportMode == SELDEREXConnectionTransportMode.CompanionWebSocket && CompanionBridgeClient != null)
            {
                return CompanionBridgeClient.DeviceId;
            }

            if (deviceState == SELDEREX.API.DeviceState.SERIAL_STATE && _serialManager != null && _serialManager.IsConnected)
            {
                return _serialManager.ActivePort;
            }

            return WinBLEManager != null ? WinBLEManager.selectedDeviceId : null;
        }

        /// <summary>
        /// Connects to a string target: a port name in SERIAL_STATE, or a device name from the last
        /// discovery in BLE_STATE. Other states do nothing.
        /// </summary>
        public void Connect(string str)
        {
            SELDEREXLog.Info(SELDEREXLogCategory.Connection, "Connect requested. target=" + str, this);
            switch (deviceState)
            {
                case SELDEREX.API.DeviceState.SERIAL_STATE:
                    if (_serialManager == null)
                    {
                        LogSerialDebug("Serial manager unavailable when attempting manual serial connect.", force: true);
                        SELDEREXLog.Warning(SELDEREXLogCategory.Serial, "Serial manager unavailable on this platform instance.", this);
                        break;
                    }

                    LogSerialDebug($"Manual serial connect attempt: {str}", force: false);
                    // Fixed 115200 baud; a failure is only logged, with no failure event.
                    if (_serialManager.Connect(str, 115200))
                    {
                        activeDeviceName = str;
                        InitConnected();
                        LogSerialDebug($"Manual serial connect succeeded: {str}", force: false);
                    }
                    else
                    {
                        LogSerialDebug($"Manual serial connect failed: {str}", force: true);
                        SELDEREXLog.Warning(SELDEREXLogCategory.Serial, $"Failed to open serial connection on {str}.", this);
                    }
                    break;
                case SELDEREX.API.DeviceState.BLE_STATE:
                    try
                    {
                        // activeDeviceName is set before the lookup, so it changes even if no
                        // device matches.
                        activeDeviceName = str;
                        // The device of that name found in the last scan.
                        CrossPlatformDevice device = discoveredDevices?.FirstOrDefault(d => d != null && d.deviceName == str);
                        // No device of that exact name means nothing happens; the first of several
                        // same-named devices wins.
                        if (device != null)
                            ConnectToDevice(device.nativeDeviceRef);
                    }
                    catch (Exception e)
                    {
                        SELDEREXLog.Exception(SELDEREXLogCategory.Connection, e, this);
                    }
                    break;
            }
        }


        /// <summary>
        /// Common success step for every transport. It resets per-session state, starts a new
        /// session number on a fresh connection, marks the session connected, and sets up the
        /// transport: BLE state holds the queue and subscribes, serial resumes the queue at once.
        /// </summary>
        public void InitConnected()
        {
            SELDEREXLog.Info(SELDEREXLogCategory.Connection, "InitConnected", this);
            // A call while already connected re-runs the setup but keeps the session number.
            bool isFreshConnection = !isConnected;
            LastDisconnectWasDeviceSleep = false;
            bIsDeviceSleeping = false;
            // Subscription records are cleared so the BLE branch below subscribes again.
            ResetNotificationSubscriptions();
            ClearDeferredDisconnectNotification();
            bIsSubbedToReadyState = false;
            bHasReceivedErrorStatusNotification = false;
            LatestErrorStatusBytes = Array.Empty<byte>();
            ErrorStatusVersion = 0;
            ClearBatteryPercentCache();
            ResetSerialLivenessTracking();
            if (isFreshConnection)
            {
                ConnectionSessionId++;
                // Wrap-around example: incrementing from uint.MaxValue gives 0, which is replaced
                // by 1.
                if (ConnectionSessionId == 0)
                {
                    ConnectionSessionId = 1;
                }
                SELDEREXLog.Info(SELDEREXLogCategory.Connection,
                    $"Started connection session {ConnectionSessionId}. deviceState={deviceState}, deviceId='{GetActiveDeviceId() ?? string.Empty}'",
                    this);
            }

            isConnected = true;
            _isConnecting = false;
            _connectingDeviceId = null;
            // The native BLE timeout is stopped so it cannot cancel the session it was watching.
            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
                _connectAttemptTimeoutCoroutine = null;
            }
            StopScan();

            switch (deviceState)
            {
                case SELDEREX.API.DeviceState.BLE_STATE:
                    // A bridge session keeps its CompanionWebSocket mode; only a native connect
                    // becomes NativeBle.
                    if (activeTransportMode != SELDEREXConnectionTransportMode.CompanionWebSocket)
                    {
                        SetActiveTransportMode(SELDEREXConnectionTransportMode.NativeBle);
                    }
                    // The queue hold starts before subscribing, so commands already queued wait
                    // until the device reports ready or the 0.75 s guard passes.
                    BeginSubscriptionHold();

                    SubEssentialNotifications();
                    if (connectionUI != null) { connectionUI.Connected("bluetooth"); }
                    connectionType = "BLE";
                    break;
                case SELDEREX.API.DeviceState.SERIAL_STATE:
                    SetActiveTransportMode(SELDEREXConnectionTransportMode.Serial);
                    // Serial has no subscription phase, so the queue resumes immediately.
                    MessageQueueManager.ResumeQueue();
                    // Seeding both clocks keeps liveness and stall checks from reading the
                    // previous session's stamps.
                    _serialLastInboundRealtime = Time.realtimeSinceStartup;
                    _serialLastUpdateRealtime = _serialLastInboundRealtime;
                    if (connectionUI != null) { connectionUI.Connected("usb"); }
                    connectionType = "USB";
                    break;
            }
            // Read after the transport mode is set, so the name comes from the active transport.
            activeDeviceName = GetDeviceName();
            OnBLEConnected.Invoke(); //Broadcasts event to let other scripts know the device connected successfully
            HandleConnected();
        }
        /// <summary>
        /// Starts an upload of every asset in OdorAssetsToUpload when the array is non-empty.
        /// </summary>
        public void DeivceManagedMultiUploadCsv()
        {
            if (OdorAssetsToUpload.Length > 0)
                CSVMultiUploadStart(OdorAssetsToUpload.ToList());
        }

        IEnumerator AppleMultiCSVUploadSolution()
        {
            yield return new WaitForSeconds(3.0f);
            DeivceManagedMultiUploadCsv();
        }
        private void HandleConnected()
        {
            SELDEREXLog.Info(SELDEREXLogCategory.Connection, "HandleConnected", this);
        }

        /// <summary>
        /// Cancels any Invoke-scheduled FirmwareErrorTimeout call on this component.
        /// </summary>
        public void CancelFirmwareErrorTimeout()
        {
            CancelInvoke("FirmwareErrorTimeout");
        }

        void FirmwareErrorTimeout()
        {

        }

        /// <summary>
        /// True only when the Windows BLE runtime is available and BLE is both enabled and
        /// supported.
        /// </summary>
        public bool CheckForBle()
        {
            return IsBLEEnabled() && IsBLESupported();
        }

        public void EnsureBleAvailabilityProbeStarted()
        {
        }

        public bool IsBleAvailabilityPending()
        {
            return false;
        }

        /// <summary>
        /// Reports Unknown, not an unavailable state, when the check fails.
        /// </summary>
        public SELDEREXBleAvailabilityState GetBleAvailabilityState()
        {
            return CheckForBle() ? SELDEREXBleAvailabilityState.Available : SELDEREXBleAvailabilityState.Unknown;
        }

        public bool TryResetIdleAppleBleTransportForRecovery()
        {
            return false;
        }

        private void OnMessageReceived()
        {
        }

        /// <summary>
        /// Destroys every child of deviceHolder. Unity's Destroy takes effect at the end of the
        /// frame, so childCount and the indices stay stable while the loop runs.
        /// </summary>
        public void CleanIonButtons()
        {
            if (deviceHolder == null)
                return;

            for (int i = 0; i < deviceHolder.transform.childCount; i++)
            {
                Destroy(deviceHolder.transform.GetChild(i).gameObject);
            }
        }

        public void DisconnectBLEFirmwareUpdate()
        {

        }

        /// <summary>
        /// Ends the current session on any transport: queues a set-state write while dispatch is
        /// allowed, closes the bridge or the native BLE link, closes the serial port, and finishes
        /// with Disconnected.
        /// </summary>
        public void Disconnect()
        {
            // Without a queued reason the disconnect counts as manual, which suppresses
            // auto-reconnect.
            if (string.IsNullOrWhiteSpace(_pendingDisconnectReason))
            {
                QueueDisconnectReason("ManualDisconnect");
            }
            // Peeked, not consumed, so Disconnected still finds the reason.
            string reason = PeekDisconnectReason("ManualOrUnknown");
            if (isConnected)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Connection, "Disconnect requested. reason=" + reason, this);
            }
            else
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Connection, "Disconnect requested while not connected. reason=" + reason, this);
            }
            // The write is only queued through SendData; it is skipped when not connected or when
            // shutting down or inactive.
            if (CanDispatchOutboundPacket("Disconnect state write"))
            {
                SendData(MessageTypes.DEVICE_SET_STATE, -1, new byte[1] { 0x00 });
            }
            // Bridge session: the socket is closed with reconnect blocked, and the serial port is
            // left untouched on this path.
            if (IsUsingCompanionBridge())
            {
                _companionBridgeManualDisconnect = true;
                ClearCompanionBridgeReconnect();
                CompanionBridgeClient.Disconnect();
                Disconnected();
                return;
            }

            switch (deviceState)
            {
                // Serial needs nothing here; the shared serial close below handles it.
                case SELDEREX.API.DeviceState.SERIAL_STATE:
                    break;
                case SELDEREX.API.DeviceState.BLE_STATE:
                    if (IsUsingCompanionBridge())
                    {
                        _companionBridgeManualDisconnect = true;
                        ClearCompanionBridgeReconnect();
                        CompanionBridgeClient.Disconnect();
                    }
                    else
                    {
                        WinBLEManager.Disconnect();
                    }
                    break;
            }

            // Runs for every non-bridge path, so a serial port open alongside a BLE-state session
            // is closed as well.
            _serialManager?.Disconnect();

            Disconnected();
        }

        /// <summary>
        /// Stops Windows BLE scanning when the manager exists.
        /// </summary>
        public void StopScan()
        {
            if (WinBLEManager != null)
            {
                WinBLEManager.StopScan();
            }
        }


        /// <summary>
        /// Resets the connection state and notifies listeners that the device disconnected
        /// </summary>
        public void Disconnected()
        {
            // Computed before the error bytes are cleared below. Example: a last error payload of
            // {0x01, 0x02} sets it even if the sleeping flag is false.
            LastDisconnectWasDeviceSleep =
                bIsDeviceSleeping ||
                (LatestErrorStatusBytes != null && LatestErrorStatusBytes.Contains(SLEEP_ERROR_CODE));
            // The reason defaults to ExternalOrUnknown when none was queued; that reason does not
            // suppress auto-reconnect.
            string resolvedDisconnectReason = ConsumeDisconnectReason("ExternalOrUnknown");
            LastDisconnectReason = resolvedDisconnectReason;
            LastDisconnectSuppressesAutoReconnect = ShouldSuppressAutoReconnectForDisconnectReason(resolvedDisconnectReason);
            // Listeners are notified only if something was active. A second Disconnected right
            // after the first finds nothing active and raises no second event.
            bool shouldNotifySubscribedListeners = isConnected || _isConnecting || !string.IsNullOrEmpty(connectionType) || _waitingForNotificationReady;
            // When callbacks can't run now, the event is deferred to Update instead of being lost.
            bool suppressCallbackNotification = _isLifecycleShuttingDown || !Application.isPlaying || !isActiveAndEnabled;

            ResetSerialLivenessTracking();
            isConnected = false;
            connectionType = "";
            _isConnecting = false;
            _connectingDeviceId = null;
            LatestErrorStatusBytes = Array.Empty<byte>();
            ErrorStatusVersion = 0;
            ClearBatteryPercentCache();
            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
                _connectAttemptTimeoutCoroutine = null;
            }
            bIsSubbedToReadyState = false;
            ResetNotificationSubscriptions();
            _waitingForNotificationReady = false;
            // Queued packets belong to the ended session and are dropped.
            MessageQueueManager.ClearPendingMessagesForDisconnect();
            if (_subscriptionGuardCoroutine != null)
            {
                StopCoroutine(_subscriptionGuardCoroutine);
                _subscriptionGuardCoroutine = null;
            }
            // A queue left paused by a subscription hold is resumed so the next session starts
            // unpaused.
            if (MessageQueueManager.IsPaused())
            {
                MessageQueueManager.ResumeQueue();
            }
            MessageQueueManager.ResetDeviceAppConnectState();
            SetActiveTransportMode(SELDEREXConnectionTransportMode.None);
            if (shouldNotifySubscribedListeners)
            {
                if (suppressCallbackNotification)
                {
                    QueueDeferredDisconnectNotification(resetDispatchWindow: false);
                }
                else
                {
                    ClearDeferredDisconnectNotification();
                    OnBLEDisconnected.Invoke(); //Broadcasts event to let other scripts know the device disconnected
                }
            }
            SELDEREXLog.Info(SELDEREXLogCategory.Connection, $"Disconnected. reason={resolvedDisconnectReason}, shouldNotify={shouldNotifySubscribedListeners}, suppressNotify={suppressCallbackNotification}", this);
        }

        /// <summary>
        /// Reasons that mark a deliberate end. Examples: "ManualDisconnect" and "LifecycleDisable"
        /// suppress, "SerialLivenessProbeExhausted" and "ExternalOrUnknown" do not; the bridge's
        /// manual reason is listed separately because it doesn't start with "Manual".
        /// </summary>
        private static bool ShouldSuppressAutoReconnectForDisconnectReason(string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
            {
                return false;
            }

            return reason.StartsWith("Manual", StringComparison.OrdinalIgnoreCase) ||
                   reason.StartsWith("ProtocolInitializationFailed", StringComparison.OrdinalIgnoreCase) ||
                   reason.StartsWith("Lifecycle", StringComparison.OrdinalIgnoreCase) ||
                   reason.StartsWith("ApplicationQuit", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(reason, "CompanionBridgeManualDisconnect", StringComparison.OrdinalIgnoreCase);
        }

        public void SetIsDoingOTA(bool bIsDoingOTA = false)
        {
            MessageQueueManager.bIsDoingOTA = bIsDoingOTA;
        }

        /// <summary>
        /// Outbound gate. Not connected gives a silent false; connected but shutting down or
        /// inactive gives false with a log line naming the context.
        /// </summary>
        private bool CanDispatchOutboundPacket(string context)
        {
            if (!isConnected)
            {
                return false;
            }

            if (!_isLifecycleShuttingDown && Application.isPlaying && isActiveAndEnabled)
            {
                return true;
            }

            SELDEREXLog.Info(SELDEREXLogCategory.Connection,
                context + " skipped because ConnectionManager is shutting down or inactive. " +
                $"lifecycle={_isLifecycleShuttingDown}, playing={Application.isPlaying}, active={isActiveAndEnabled}",
                this);
            return false;
        }

        /// <summary>
        /// Each SendData overload builds a packet with SELDEREXMessage.CreateMessage, logs it when
        /// serial debug logging is on, and appends it to the MessageQueueManager queue; nothing is
        /// written to a transport here.
        /// </summary>
        public void SendData(SELDEREX.API.MessageTypes messageType) // Send the command, No tube
        {
            if (!CanDispatchOutboundPacket($"SendData {messageType}"))
            {
                return;
            }

            byte[] payload = null;
            byte[] packet = SELDEREXMessage.CreateMessage(messageType, -1, payload);
            // Logged with an empty payload since this form carries none.
            MaybeLogSerialEnqueue(messageType, -1, Array.Empty<byte>(), packet);
            MessageQueueManager.Add(packet);
        }

        /// <summary>
        /// A call with a message type and a tube binds here, since the overload needing the fewest
        /// default values wins.
        /// </summary>
        public void SendData(SELDEREX.API.MessageTypes messageType, int tube = -1) // Send the command and tube request
        {
            if (!CanDispatchOutboundPacket($"SendData {messageType}"))
            {
                return;
            }

            byte[] payload = null;
            byte[] packet = SELDEREXMessage.CreateMessage(messageType, tube, payload);
            MaybeLogSerialEnqueue(messageType, tube, Array.Empty<byte>(), packet);
            MessageQueueManager.Add(packet);
        }

        /// <summary>
        /// Selected by passing byte[] data, or by casting null to byte[] as the serial probes do.
        /// </summary>
        public void SendData(SELDEREX.API.MessageTypes messageType, int tube = -1, byte[] data = null, bool isTestData = false) // Send the command and tube request
        {
            if (!CanDispatchOutboundPacket($"SendData {messageType}"))
            {
                return;
            }

            byte[] packet = SELDEREXMessage.CreateMessage(messageType, tube, data);
            MaybeLogSerialEnqueue(messageType, tube, data, packet);
            MessageQueueManager.Add(packet);
        }

        /// <summary>
        /// The string goes to CreateMessage as is; the UTF-8 bytes computed here are only for the
        /// debug log.
        /// </summary>
        public void SendData(SELDEREX.API.MessageTypes messageType, int tube = -1, string str = "", bool isTestData = false) // Send the command and tube request
        {
            if (!CanDispatchOutboundPacket($"SendData {messageType}"))
            {
                return;
            }

            byte[] payload = string.IsNullOrEmpty(str) ? Array.Empty<byte>() : System.Text.Encoding.UTF8.GetBytes(str);
            byte[] packet = SELDEREXMessage.CreateMessage(messageType, tube, str);
            MaybeLogSerialEnqueue(messageType, tube, payload, packet, str);
            MessageQueueManager.Add(packet);
        }

        /// <summary>
        /// Writes an already built packet to the active transport, injecting a wake packet first if
        /// the device was marked sleeping. Bridge sessions write to ION_Write_Characteristic, and
        /// serial write failures tear down the serial session.
        /// </summary>
        public void Send(byte[] packet) // Send the actual bytes to the device
        {
            if (!CanDispatchOutboundPacket("Send"))
            {
                return;
            }

            //If the device is sleeping, inject a wake before the requested packet
            TryWakeIfSleeping();

            // A failed bridge dispatch ends the session with CompanionBridgeWriteFailed; the
            // latency mark is still recorded.
            if (IsUsingCompanionBridge())
            {
                if (!CompanionBridgeClient.SendGattWrite(ION_Write_Characteristic, packet))
                {
                    SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "Companion bridge send attempted without an active WebSocket connection.", this);
                    QueueDisconnectReason("CompanionBridgeWriteFailed");
                    Disconnected();
                }
                OdorLatencyMetrics.MarkPluginDispatchEnd(OdorLatencyMetrics.GetCurrentCommandId());
                return;
            }

            switch (deviceState)
            {
                case SELDEREX.API.DeviceState.SERIAL_STATE:
                    if (_serialManager != null && _serialManager.IsConnected)
                    {
                        LogSerialDebug($"Dispatching packet ({(packet != null ? packet.Length : 0)} bytes) via serial: {FormatBytesHex(packet)}");
                        bool writeOk = _serialManager.SendRaw(packet);
                        if (!writeOk)
                        {
                            LogSerialDebug("Serial manager reported a write failure.", force: true);
                            // A rejected write ends the serial session at once.
                            HandleSerialTransportFailure("Serial write failed.");
                        }
                    }
                    else
                    {
                        LogSerialDebug("Serial send attempted without an active connection.", force: true);
                        SELDEREXLog.Warning(SELDEREXLogCategory.Serial, "Serial send attempted without an active connection.", this);
                        HandleSerialTransportFailure("Serial send attempted without an active connection.");
                    }
                    break;
                case SELDEREX.API.DeviceState.BLE_STATE:
                    // Native BLE sends without a result check here.
                    WinBLEManager.SendData(packet);
                    break;
                default:
                    break;
            }
            // Marks the end of plugin-side dispatch for the current command, whatever transport
            // was used.
            OdorLatencyMetrics.MarkPluginDispatchEnd(OdorLatencyMetrics.GetCurrentCommandId());
        }

        /// <summary>
        /// Closes the port and ends the session with a SerialTransportFailure reason; it calls
        /// Disconnected directly, so no set-state write is attempted on the failed port.
        /// </summary>
        private void HandleSerialTransportFailure(string reason)
        {
            if (deviceState != SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                return;
            }

            LogSerialDebug($"Transport failure detected: {reason}", force: true);

            if (_serialManager != null)
            {
                _serialManager.Disconnect();
            }
            QueueDisconnectReason($"SerialTransportFailure:{reason}");
            Disconnected();
        }

        /// <summary>
        /// Clears local readiness after an odor command goes out; CanAcceptNextOdorCommand stays
        /// false until the next ready-state notify. The ready event fires only if the effective
        /// value flipped.
        /// </summary>
        public void MarkOdorCommandDispatchStarted(string source)
        {
            bool effectiveReadyBefore = CanAcceptNextOdorCommand;
            bIsDeviceReadyLocal = false;
            bool effectiveReadyAfter = CanAcceptNextOdorCommand;

            if (effectiveReadyBefore != effectiveReadyAfter)
            {
                OnDeviceReadyStateChanged.Invoke(effectiveReadyAfter);
            }

            SELDEREXLog.Info(
                SELDEREXLogCategory.Connection,
                source + " dispatched odor command. " +
                $"effectiveReady {effectiveReadyBefore}->{effectiveReadyAfter}, " +
                $"globalReady={bIsDeviceReady}, localReady={bIsDeviceReadyLocal}",
                this);
        }

        /// <summary>
        /// Maps the float intensity to a byte with OdorIntensityUtility.ByteScaleFloatToByte before
        /// the shared play path.
        /// </summary>
        public bool PlayOdor(OdorAsset odorToPlay, float intensity)
        {
            return PlayOdorByteInternal(
                odorToPlay,
                OdorIntensityUtility.ByteScaleFloatToByte(intensity),
                "PlayOdor");
        }

        public bool PlayOdorByte(OdorAsset odorToPlay, byte intensity)
        {
            return PlayOdorByteInternal(odorToPlay, intensity, "PlayOdorByte");
        }

        /// <summary>
        /// Normalized variant: the byte comes from OdorIntensityUtility.NormalizedToByte.
        /// </summary>
        public bool PlayOdorNormalized(OdorAsset odorToPlay, float intensity)
        {
            return PlayOdorByteInternal(
                odorToPlay,
                OdorIntensityUtility.NormalizedToByte(intensity),
                "PlayOdorNormalized");
        }

        /// <summary>
        /// Plays one odor with the AVERAGE algorithm. Returns false for a null asset, no session,
        /// or a device that hasn't reported ready again since the last command; true means the
        /// packet was queued.
        /// </summary>
        private bool PlayOdorByteInternal(OdorAsset odorToPlay, byte intensity, string source)
        {
            if (odorToPlay == null)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "PlayOdor called with null OdorAsset.", this);
                return false;
            }

            if (!isConnected)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection, "PlayOdor attempted while not connected.", this);
                return false;
            }

            if (!CanAcceptNextOdorCommand)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection,
                    "PlayOdor attempted when device is not yet ready to play an odor. " +
                    $"globalReady={bIsDeviceReady}, localReady={bIsDeviceReadyLocal}, effectiveReady={CanAcceptNextOdorCommand}",
                    this);
                return false;
            }

            OdorantCommand command = new OdorantCommand(
                odorToPlay,
                OdorantAlgorithm.AVERAGE,
                intensity);
            // Sequence as written: the command is registered with OdorantManager, the
            // ODORANT_COMMANDS packet is built and queued, the local ready flag is cleared, then
            // the commands are cleared.
            OdorantManager.instance.AddCommand(command);

            SendData(MessageTypes.ODORANT_COMMANDS);
            MarkOdorCommandDispatchStarted(source);
            OdorantManager.instance.ClearCommands();
            return true;
        }
        /// <summary>
        /// Writes to a named characteristic. Serial sessions drop the packet, the bridge uses only
        /// the characteristic UUID, and native BLE wraps both UUIDs in braces, so "1234" is sent as
        /// "{1234}".
        /// </summary>
        public void Send(byte[] packet, string serviceUuid, string characteristicUuid) // Send the actual bytes to the device
        {
            if (!CanDispatchOutboundPacket("Send to characteristic"))
            {
                return;
            }

            //If the device is sleeping, inject a wake before the requested packet
            TryWakeIfSleeping();

            if (IsUsingCompanionBridge())
            {
                if (!CompanionBridgeClient.SendGattWrite(characteristicUuid, packet))
                {
                    SELDEREXLog.Warning(SELDEREXLogCategory.Connection,
                        "Companion bridge characteristic write failed to dispatch. characteristic=" + characteristicUuid,
                        this);
                    QueueDisconnectReason("CompanionBridgeCharacteristicWriteFailed");
                    // A failed bridge dispatch ends the session with its own reason.
                    Disconnected();
                }
                return;
            }

            switch (deviceState)
            {
                case SELDEREX.API.DeviceState.SERIAL_STATE:
                    break;
                case SELDEREX.API.DeviceState.BLE_STATE:
                    //BLE EDITS Characteristic need to be with curly {}
                    string serviceUUid = "{" + serviceUuid + "}";
                    string characteristicUUID = "{" + characteristicUuid + "}";

                    WinBLEManager.SendData(packet, serviceUUid, characteristicUUID);

                    break;
                default:
                    break;
            }
        }

        // === Wake helpers (non-recursive, throttled, ID-safe) ===

        private void TryWakeIfSleeping()
        {
            // Checked first so no wake is built when nothing can be sent.
            if (!CanDispatchOutboundPacket("Wake write"))
            {
                return;
            }

            if (!bIsDeviceSleeping) return;

            // prevent recursion while the wake is being sent
            if (_injectingWake) return;

            // throttle so we don't inject multiple wakes per frame
            if (UnityEngine.Time.time - _lastWakeAttemptTime < WAKE_THROTTLE_SECONDS) return;

            // Flag set before Send, so the TryWakeIfSleeping call inside that Send returns at
            // once. Throttle example: two sends 0.1 s apart while sleeping inject one wake.
            _injectingWake = true;
            _lastWakeAttemptTime = UnityEngine.Time.time;

            // Use the set-state value that matches the active transport
            byte[] payload = new byte[] { GetDeviceSetStateValue(deviceState) };
            byte[] wakePacket = SELDEREXMessage.CreateMessage(MessageTypes.DEVICE_SET_STATE, -1, payload);

            // IMPORTANT: call Send directly to avoid re-entering SendData
            Send(wakePacket);

            _injectingWake = false;
        }

        /// <summary>
        /// Serial always gets SERIAL_DEVICE_SET_STATE_VALUE; any other state's enum value is cast
        /// to a byte.
        /// </summary>
        public byte GetDeviceSetStateValue(SELDEREX.API.DeviceState state)
        {
            // Serial (USB) uses a fixed set-state value
            if (state == SELDEREX.API.DeviceState.SERIAL_STATE)
                return SERIAL_DEVICE_SET_STATE_VALUE;

            return (byte)state;
        }

        /// <summary>
        /// Hooked to OnErrorUpdateResponse in Awake. In serial state any error payload counts as
        /// inbound activity, and the sleep byte anywhere sets the sleeping flag. Example: {0x01,
        /// 0x02} means sleeping; {0x01} clears it.
        /// </summary>
        private void OnErrorBytesReceived(byte[] data)
        {
            if (data == null || data.Length == 0) return;
            if (deviceState == SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                NoteSerialInboundActivity();
            }

            // If device is telling us it's asleep (value 2 appears in payload), toggle sleeping.
            if (data.Contains(SLEEP_ERROR_CODE))
            {
                bIsDeviceSleeping = true;
            }
            else
            {
                // Any non-2 error implies we are awake; clear flag
                if (bIsDeviceSleeping) bIsDeviceSleeping = false;
            }
        }

        private void OnAnyMessageHandled(byte[] packet)
        {
            // Any valid reply means the device is awake. Clear the sleeping flag.
            // bIsDeviceReady is not changed here; readiness is governed by the ready-state handling.
            bIsDeviceSleeping = false;
            // Every handled message is offered to the protocol battery parser, which ignores
            // anything else.
            TryHandleProtocolBatteryResponse(packet);
            if (deviceState == SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                NoteSerialInboundActivity();
            }
        }

        /// <summary>
        /// Parses a protocol battery reply: the type is read from index 1 and the raw 0-255 level
        /// from index 4, so packets shorter than 5 bytes are ignored. Example: raw 128 gives
        /// 128*100/255 = 50.2, rounded to 50%; raw 255 gives 100%.
        /// </summary>
        private void TryHandleProtocolBatteryResponse(byte[] packet)
        {
            if (packet == null || packet.Length < 5)
            {
                return;
            }

            if (packet[1] != (byte)MessageTypes.DEVICE_BATTERY_LEVEL)
            {
                return;
            }

            // In a BLE-state session the battery characteristic is the only source, so a protocol
            // reply is ignored.
            if (!ShouldUseProtocolBatteryFallback())
            {
                return;
            }

            int raw0To255 = packet[4];
            int percent = Mathf.Clamp(Mathf.RoundToInt(raw0To255 * 100f / 255f), 0, 100);
            SetBatteryPercent(percent, "protocol");
        }

        private bool ShouldUseProtocolBatteryFallback()
        {
            // BLE exposes a standard Battery Service; the protocol battery message is only used otherwise.
            return !IsBleConnected;
        }

        /// <summary>
        /// Shutdown flag first, so Disconnect skips the set-state write and defers the event; the
        /// ApplicationQuit reason suppresses auto-reconnect.
        /// </summary>
        private void OnApplicationQuit()
        {
            _isLifecycleShuttingDown = true;
            QueueDisconnectReason("ApplicationQuit");
            Disconnect();
        }
        #endregion


        #region  Multi Uploading File Handler
        /// <summary>
        /// Starts an upload only when the gate is open; a call while an upload waits is ignored,
        /// not queued.
        /// </summary>
        public void CSVMultiUploadStart(List<OdorAsset> assets)
        {
            if (bcanUploadCSV)
                StartCoroutine(CSVMultiUpload(assets));
        }
        /// <summary>
        /// Sends one DEVICE_SAVE_CSV_FILE packet per asset, waiting each frame until the gate
        /// reopens. Example: an asset named Mint with formulas (1, 50) and (2, 25) is sent as the
        /// ASCII text "Mint,1,50,2,25".
        /// </summary>
        public IEnumerator CSVMultiUpload(List<OdorAsset> assets)
        {
            for (int i = 0; i < assets.Count; i++)
            {
                while (!bcanUploadCSV)
                {
                    yield return null;
                }
                string csvSingle = "";
                csvSingle += assets[i].odorName;
                csvSingle += ",";
                string formulaCsv = GetFormulaDataAsCSVFromOdorAsset(assets[i]);
                // Assets without formula entries are skipped and leave the gate open.
                if (formulaCsv.Length > 0)
                {
                    csvSingle += formulaCsv;
                    // Encoding.ASCII replaces each non-ASCII character with '?'.
                    byte[] sequence = Encoding.ASCII.GetBytes(csvSingle);
                    if (sequence.Length > 1)
                    {
                        // Goes through the static instance, which is this object while the
                        // singleton points here.
                        instance.SendData(SELDEREX.API.MessageTypes.DEVICE_SAVE_CSV_FILE, -1, sequence);
                        SELDEREXLog.Verbose(SELDEREXLogCategory.Messages, System.Text.Encoding.ASCII.GetString(sequence), this);
                        // Gate closed until SELDEREXMessage.OnCSVCanUpload fires; the next asset
                        // waits for it.
                        bcanUploadCSV = false;
                    }
                }
            }
        }

        /// <summary>
        /// Joins odor,intensity pairs with commas and no trailing comma; an asset with no entries
        /// gives an empty string.
        /// </summary>
        public string GetFormulaDataAsCSVFromOdorAsset(OdorAsset asset)
        {
            string CSVString = "";
            for (int i = 0; i < asset.formulasData.Count; i++)
            {
                FormulaData data = asset.formulasData[i];
                string odordata = string.Format("{0},{1}", data.odor, data.intensity);
                CSVString += odordata;
                if (i < asset.formulasData.Count - 1)
                {
                    CSVString += ",";
                }
            }
            return CSVString;
        }
        #endregion

        #region  Subscriptions for Ready State 1 = Ready & 0 = Not Ready

        /// <summary>
        /// Starts the post-connect hold: pauses the queue, marks both ready flags false, and starts
        /// a 0.75 s realtime guard that resumes the queue and forces readiness if the device stays
        /// silent.
        /// </summary>
        void BeginSubscriptionHold()
        {
            MessageQueueManager.PauseQueue();
            _waitingForNotificationReady = true;

            bool effectiveReadyBefore = CanAcceptNextOdorCommand;
            bIsDeviceReady = false;
            bIsDeviceReadyLocal = false;
            // The ready event fires only if the effective value actually dropped, so a second hold
            // raises nothing.
            if (effectiveReadyBefore != CanAcceptNextOdorCommand)
            {
                OnDeviceReadyStateChanged.Invoke(false);
            }

            // An older guard is replaced rather than left running beside the new one.
            if (_subscriptionGuardCoroutine != null)
            {
                StopCoroutine(_subscriptionGuardCoroutine);
            }

            _subscriptionGuardCoroutine =
                StartCoroutine(DelayedExecutionRealtime(SUBSCRIPTION_READY_TIMEOUT,
                    () => ResumeQueueFromSubscription("subscription-timeout", ensureReady: true)));
        }

        /// <summary>
        /// Ends the hold once, whatever calls first: later calls return because the waiting flag is
        /// already false. Only the guard timeout passes ensureReady.
        /// </summary>
        void ResumeQueueFromSubscription(string source, bool ensureReady = false, bool allowUnconfirmedAppleNotifications = false)
        {
            if (!_waitingForNotificationReady)
                return;

            _waitingForNotificationReady = false;

            if (_subscriptionGuardCoroutine != null)
            {
                StopCoroutine(_subscriptionGuardCoroutine);
                _subscriptionGuardCoroutine = null;
            }

            MessageQueueManager.ResumeQueue();
            SELDEREXLog.Info(SELDEREXLogCategory.BLE,
                "Subscription queue resumed via " + source, this);

            if (ensureReady)
            {
                // The subscription guard fails open: a missing ready notification
                // alone must not keep the session disabled.
                bIsSubbedToReadyState = true;
                bIsDeviceReady = true;
                bIsDeviceReadyLocal = true;
                OnDeviceReadyStateChanged.Invoke(true);
            }
        }

        /// <summary>
        /// Subscribes to data first, then ready state, then battery and error status; after a 0.3 s
        /// scaled-time delay it re-requests the ready-state subscription if no ready notify has
        /// arrived, and re-runs the battery and error-status helpers in forced mode.
        /// </summary>
        public void SubEssentialNotifications()
        {
            string readyCharacteristic = ION_Sub_ReadyStateCharacteristic;
            // Subscribe to data notifications first
            SubscribeToCharacteristic(ION_Primary_Service, ION_Sub_Characteristic);

            // Then subscribe to ready state
            SubscribeToCharacteristic(ION_Primary_Service, readyCharacteristic);
            // The battery and error-status helpers skip themselves unless the session is BLE_STATE
            // and connected.
            TrySubscribeToBatteryLevelCharacteristic(false, "connect");

            TrySubscribeToErrorStatusCharacteristic(false, "connect");
            StartCoroutine(DelayedExecution(0.3f, () =>
            {
                if (!bIsSubbedToReadyState)
                {
                    // Force resubscription to CCCD for ready state only when still unresolved.
                    SubscribeToCharacteristic(ION_Primary_Service, readyCharacteristic, true);
                }

                TrySubscribeToBatteryLevelCharacteristic(true, "connect-retry");

                // Single delayed, bounded retry of the error-status subscription.
                TrySubscribeToErrorStatusCharacteristic(true, "connect-retry");
            }));
        }

        /// <summary>
        /// Applies a ready-state byte: 1 sets both ready flags and ends the subscription hold, 0
        /// clears global readiness but restores the local flag, and other values are logged and
        /// ignored. The ready event fires only if CanAcceptNextOdorCommand changed.
        /// </summary>
        public void OnDeviceReadyStateNotify(List<byte> data)
        {
            if (!data.Any())
            {
                // Ignore empty packets and keep the previous ready state.
                return;
            }
            if (deviceState == SELDEREX.API.DeviceState.SERIAL_STATE)
            {
                NoteSerialInboundActivity();
            }

            byte nextState = data[0];
            bool previousEffectiveReady = CanAcceptNextOdorCommand;

            if (nextState == 1)
            {
                if (!bIsSubbedToReadyState)
                {
                    bIsSubbedToReadyState = true;
                }

                bIsDeviceReady = true;
                bIsDeviceReadyLocal = true;
                bIsDeviceSleeping = false;
                ResumeQueueFromSubscription("ready-state");
            }
            else if (nextState == 0)
            {
                // Example: after PlayOdor the local flag is false; a 0 sets global false and local
                // true, so the effective value stays false and no event fires; a following 1 makes
                // it true and raises the event.
                bIsDeviceReady = false;
                bIsDeviceReadyLocal = true;
                OdorLatencyMetrics.MarkNotReadyReceived(OdorLatencyMetrics.GetCurrentCommandId());
            }
            else
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Connection,
                    $"Ignoring unknown ready notify value={nextState}.",
                    this);
                return;
            }

            bool effectiveReadyAfter = CanAcceptNextOdorCommand;
            SELDEREXLog.Info(SELDEREXLogCategory.Connection,
                $"Ready notify value={nextState} " +
                $"effectiveReady {previousEffectiveReady}->{effectiveReadyAfter}, " +
                $"globalReady={bIsDeviceReady}, localReady={bIsDeviceReadyLocal}",
                this);

            if (previousEffectiveReady != effectiveReadyAfter)
            {
                OnDeviceReadyStateChanged.Invoke(effectiveReadyAfter);
            }
        }

        /// <summary>
        /// Scaled-time delay; it stretches or stalls with Time.timeScale.
        /// </summary>
        private IEnumerator DelayedExecution(float delay, Action action)
        {
            yield return new WaitForSeconds(delay);
            action?.Invoke();
        }

        /// <summary>
        /// Realtime delay, unaffected by Time.timeScale.
        /// </summary>
        private IEnumerator DelayedExecutionRealtime(float delay, Action action)
        {
            yield return new WaitForSecondsRealtime(delay);
            action?.Invoke();
        }

        /// <summary>
        /// Cancels a native BLE attempt that doesn't finish in 8 s. If Windows service discovery is
        /// still running then, it keeps waiting frame by frame up to 25 s from the start. Example:
        /// discovery still running at 8 s and ending at 12 s without a connection gives a timeout
        /// at about 12 s.
        /// </summary>
        private IEnumerator ConnectAttemptTimeout(string deviceId)
        {
            float attemptStartedAt = Time.realtimeSinceStartup;
            yield return new WaitForSecondsRealtime(CONNECT_ATTEMPT_TIMEOUT_SECONDS);
            // Exits quietly if the attempt succeeded, was cancelled, or was replaced by an attempt
            // for another device.
            if (isConnected || !_isConnecting || deviceId != _connectingDeviceId)
            {
                yield break;
            }

            bool loggedServiceDiscoveryExtension = false;
            while (!isConnected &&
                   _isConnecting &&
                   deviceId == _connectingDeviceId &&
                   WinBLEManager != null &&
                   WinBLEManager.isScanningServices &&
                   Time.realtimeSinceStartup - attemptStartedAt < WINDOWS_CONNECT_ATTEMPT_HARD_TIMEOUT_SECONDS)
            {
                if (!loggedServiceDiscoveryExtension)
                {
                    loggedServiceDiscoveryExtension = true;
                    SELDEREXLog.Info(SELDEREXLogCategory.Connection,
                        $"Windows BLE service discovery is still active after {CONNECT_ATTEMPT_TIMEOUT_SECONDS:0.##}s; " +
                        $"extending the connect attempt up to {WINDOWS_CONNECT_ATTEMPT_HARD_TIMEOUT_SECONDS:0.##}s. " +
                        $"deviceId={deviceId}",
                        this);
                }

                yield return null;
            }

            if (isConnected || !_isConnecting || deviceId != _connectingDeviceId)
            {
                yield break;
            }

            float elapsed = Time.realtimeSinceStartup - attemptStartedAt;
            SELDEREXLog.Warning(SELDEREXLogCategory.Connection,
                $"Connect attempt timed out after {elapsed:0.##}s; allowing retry. deviceId={deviceId}",
                this);
            // Native link dropped and attempt state cleared before the failure event, so listeners
            // can retry at once.
            CancelPendingBleConnectionAttempt();
            _isConnecting = false;
            _connectingDeviceId = null;
            // Clears its own handle, since it is finishing by itself rather than being stopped.
            _connectAttemptTimeoutCoroutine = null;
            OnBLEConnectionAttemptFailed.Invoke("ConnectAttemptTimeout");
        }

        /// <summary>
        /// Subscribe to a characteristic using the existing WinBLEManager
        /// </summary>
        public void SubscribeToCharacteristic(string service = "", string characteristicUuid = "")
        {
            // The public form does not force a resubscribe, so already recorded subscriptions are
            // skipped.
            SubscribeToCharacteristic(service, characteristicUuid, forceResubscribe: false);
        }

        /// <summary>
        /// Requests one notification subscription on the active BLE-state transport and records it;
        /// a repeat is skipped unless forceResubscribe is set.
        /// </summary>
        private void SubscribeToCharacteristic(string service, string characteristicUuid, bool forceResubscribe)
        {
            // Lowercased before the key is built and before braces are added.
            characteristicUuid = characteristicUuid.ToLower();
            service = service.ToLower();
            string subscriptionKey = BuildSubscriptionKey(service, characteristicUuid);

            if (!forceResubscribe && _activeNotificationSubscriptions.Contains(subscriptionKey))
            {
                return;
            }

            if (!isConnected)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.BLE, $"Cannot subscribe to {characteristicUuid}: Not connected.", this);
                return;
            }

            // Over the bridge only the characteristic UUID is sent, and the key is recorded only
            // when the request went out.
            if (IsUsingCompanionBridge())
            {
                if (CompanionBridgeClient.SendGattSubscribe(characteristicUuid, false))
                {
                    _activeNotificationSubscriptions.Add(subscriptionKey);
                }
                else
                {
                    SELDEREXLog.Warning(SELDEREXLogCategory.Connection,
                        "Companion bridge subscribe failed to dispatch. characteristic=" + characteristicUuid,
                        this);
                }
                return;
            }

            switch (deviceState)
            {
                case SELDEREX.API.DeviceState.BLE_STATE:
                    if (WinBLEManager == null)
                    {
                        SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "Windows: WinBLEManager is null; cannot subscribe.", this);
                        return;
                    }

                    // Windows BLE calls take braced UUIDs; the key above was built from the
                    // unbraced form.
                    characteristicUuid = "{" + characteristicUuid + "}";
                    SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Windows: Subscribing to: " + characteristicUuid, this);

                    if (service.Length > 0)
                    {
                        service = "{" + service + "}";
                        WinBLEManager.Subscribe(service, characteristicUuid);
                    }
                    else
                    {
                        WinBLEManager.Subscribe(characteristicUuid);
                    }

                    // Recorded as soon as the request is made; it is not confirmed here.
                    _activeNotificationSubscriptions.Add(subscriptionKey);
                    break;

                // Serial and other states have no notification subscriptions.
                default:
                    SELDEREXLog.Warning(SELDEREXLogCategory.BLE, "SubscribeToCharacteristic: Not in BLE_STATE or not supported.", this);
                    break;
            }
        }

        /// <summary>
        /// Forgets subscriptions and the ready and error-status bookkeeping, so the next connect
        /// starts subscribing from scratch.
        /// </summary>
        private void ResetNotificationSubscriptions()
        {
            _activeNotificationSubscriptions.Clear();
            bIsSubbedToReadyState = false;
            bHasReceivedErrorStatusNotification = false;
            _errorStatusSubscriptionAttempts = 0;
            _lastErrorStatusSubscriptionAttemptRealtime = -999f;
        }

        /// <summary>
        /// Bounded error-status subscribe: BLE_STATE and connected, no error payload yet, under the
        /// 2-attempt cap, and for forced calls at least 0.75 s of unscaled time since the last
        /// attempt. Returns true only when a subscribe was requested.
        /// </summary>
        private bool TrySubscribeToErrorStatusCharacteristic(bool forceResubscribe, string source)
        {
            if (deviceState != SELDEREX.API.DeviceState.BLE_STATE || !isConnected || bHasReceivedErrorStatusNotification)
            {
                return false;
            }

            string subscriptionKey = BuildSubscriptionKey(ION_Primary_Service, ION_Sub_ErrorCharacteristic);
            if (!forceResubscribe && _activeNotificationSubscriptions.Contains(subscriptionKey))
            {
                return false;
            }

            if (_errorStatusSubscriptionAttempts >= MAX_ERROR_STATUS_SUBSCRIPTION_ATTEMPTS)
            {
                return false;
            }

            if (forceResubscribe)
            {
                float now = Time.unscaledTime;
                if (_lastErrorStatusSubscriptionAttemptRealtime > -998f &&
                    now - _lastErrorStatusSubscriptionAttemptRealtime < ERROR_STATUS_SUBSCRIPTION_RETRY_INTERVAL_SECONDS)
                {
                    return false;
                }
            }

            SubscribeToCharacteristic(ION_Primary_Service, ION_Sub_ErrorCharacteristic, forceResubscribe);
            _errorStatusSubscriptionAttempts++;
            _lastErrorStatusSubscriptionAttemptRealtime = Time.unscaledTime;
            SELDEREXLog.Info(
                SELDEREXLogCategory.BLE,
                $"Error-status subscribe attempt {_errorStatusSubscriptionAttempts}/{MAX_ERROR_STATUS_SUBSCRIPTION_ATTEMPTS} via {source}",
                this);
            return true;
        }

        /// <summary>
        /// Battery subscribe without an attempt cap; forced calls subscribe again even if already
        /// recorded.
        /// </summary>
        private bool TrySubscribeToBatteryLevelCharacteristic(bool forceResubscribe, string source)
        {
            if (deviceState != SELDEREX.API.DeviceState.BLE_STATE || !isConnected)
            {
                return false;
            }

            string subscriptionKey = BuildSubscriptionKey(Battery_Service, Battery_Level_Characteristic);
            if (!forceResubscribe && _activeNotificationSubscriptions.Contains(subscriptionKey))
            {
                return false;
            }

            SubscribeToCharacteristic(Battery_Service, Battery_Level_Characteristic, forceResubscribe);
            SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Battery-level subscribe via " + source, this);
            return true;
        }

        /// <summary>
        /// Key format "service|characteristic" from normalized parts. Example: "{ABC}" and " def "
        /// give "abc|def".
        /// </summary>
        private static string BuildSubscriptionKey(string serviceUuid, string characteristicUuid)
        {
            string normalizedService = NormalizeSubscriptionUuid(serviceUuid);
            string normalizedCharacteristic = NormalizeSubscriptionUuid(characteristicUuid);
            return normalizedService + "|" + normalizedCharacteristic;
        }

        /// <summary>
        /// Trims whitespace, strips leading and trailing braces and lowercases; blank input gives
        /// an empty string.
        /// </summary>
        private static string NormalizeSubscriptionUuid(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid))
            {
                return string.Empty;
            }

            return uuid.Trim().TrimStart('{').TrimEnd('}').ToLowerInvariant();
        }

        private static bool IsIonPrimaryServiceUuid(string uuid)
        {
            return IsUuidMatch(uuid, ION_Primary_Service, "6e400001");
        }

        private static bool IsBatteryServiceUuid(string uuid)
        {
            return IsUuidMatch(uuid, Battery_Service, Battery_Service_Short);
        }

        /// <summary>
        /// True for the full battery-level UUID or any UUID whose normalized text contains its
        /// short form.
        /// </summary>
        private static bool IsBatteryLevelCharacteristicUuid(string uuid)
        {
            return IsUuidMatch(uuid, Battery_Level_Characteristic, Battery_Level_Characteristic_Short);
        }

        /// <summary>
        /// Normalizes and removes dashes from all three values, then matches equality with the full
        /// or short form or containment of the short form. Example:
        /// "{00002A19-0000-1000-8000-00805F9B34FB}" equals the full form after normalization, and a
        /// bare "2A19" equals the short form; empty input does not match.
        /// </summary>
        private static bool IsUuidMatch(string uuid, string fullUuid, string shortUuid)
        {
            string normalized = NormalizeSubscriptionUuid(uuid).Replace("-", "");
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            string normalizedFull = NormalizeSubscriptionUuid(fullUuid).Replace("-", "");
            string normalizedShort = NormalizeSubscriptionUuid(shortUuid).Replace("-", "");
            return string.Equals(normalized, normalizedFull, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, normalizedShort, StringComparison.OrdinalIgnoreCase) ||
                   normalized.Contains(normalizedShort);
        }

        private static bool AreEquivalentBluetoothUuid(string left, string right)
        {
            string normalizedLeft = NormalizeSubscriptionUuid(left).Replace("-", "");
            string normalizedRight = NormalizeSubscriptionUuid(right).Replace("-", "");
            if (string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string shortLeft = ExtractBluetoothShortUuid(normalizedLeft);
            string shortRight = ExtractBluetoothShortUuid(normalizedRight);
            return !string.IsNullOrEmpty(shortLeft) &&
                   string.Equals(shortLeft, shortRight, StringComparison.OrdinalIgnoreCase);
        }

        private static string ExtractBluetoothShortUuid(string normalizedUuid)
        {
            if (string.IsNullOrEmpty(normalizedUuid))
            {
                return string.Empty;
            }

            if (normalizedUuid.Length == 4)
            {
                return normalizedUuid;
            }

            if (normalizedUuid.Length == 32 &&
                normalizedUuid.StartsWith("0000", StringComparison.OrdinalIgnoreCase) &&
                normalizedUuid.EndsWith("00001000800000805f9b34fb", StringComparison.OrdinalIgnoreCase))
            {
                return normalizedUuid.Substring(4, 4);
            }

            return string.Empty;
        }


        string InsertDashesIntoUuid(string uuidNoDashes)
        {
            if (uuidNoDashes.Length != 32)
                return uuidNoDashes;

            return uuidNoDashes.Substring(0, 8) + "-" +
                   uuidNoDashes.Substring(8, 4) + "-" +
                   uuidNoDashes.Substring(12, 4) + "-" +
                   uuidNoDashes.Substring(16, 4) + "-" +
                   uuidNoDashes.Substring(20);
        }
        /// <summary>
        /// A pending native attempt is cancelled by disconnecting the Windows manager.
        /// </summary>
        private void CancelPendingBleConnectionAttempt()
        {
            WinBLEManager?.Disconnect();
        }

        /// <summary>
        /// Entry point for advertisements. Unsupported names are dropped; a known ID is updated in
        /// place and checked for auto-connect, and a new one goes through AddDiscoveredDevice.
        /// </summary>
        public void OnAdvertisementReceived(
            string deviceName,
            string deviceId,
            object nativeRef,
            int? signalStrength = null)
        {
            if (!IsSupportedBleDeviceName(deviceName))
            {
                return;
            }

            //Create a cross platform device
            CrossPlatformDevice cpDevice = new CrossPlatformDevice
            {
                deviceName = deviceName,
                deviceId = deviceId,
                signalStrength = signalStrength,
                nativeDeviceRef = nativeRef
            };

            // IDs compare without case here; the entry is updated in place, so the object in the
            // discovered list carries the newest name, reference and signal strength, and
            // OnNewDeviceFound is not raised again.
            var existing = discoveredDevices?.FirstOrDefault(d => d != null && string.Equals(d.deviceId, cpDevice.deviceId, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.deviceName = cpDevice.deviceName;
                existing.nativeDeviceRef = cpDevice.nativeDeviceRef;
                existing.signalStrength = cpDevice.signalStrength;
                // Repeated advertisements of a known device still feed the auto-connect target
                // checks, which can also re-open the name fallback window.
                TryAutoConnectDiscoveredDevice(existing);
            }
            else
            {
                AddDiscoveredDevice(cpDevice);
            }
        }
        /// <summary>
        /// Starts a native Windows BLE connection. Single-device rule: while connected or
        /// connecting, a repeat for the same device is ignored silently and any other device is
        /// refused with a warning.
        /// </summary>
        public void ConnectToDevice(object deviceRef)
        {
            // Null reference: fails right away with InvalidDeviceReference.
            if (deviceRef == null)
            {
                SELDEREXLog.Error(SELDEREXLogCategory.Connection, "ConnectToDevice deviceRef is null.", this);
                OnBLEConnectionAttemptFailed.Invoke("InvalidDeviceReference");
                return;
            }

            string targetDeviceId = null;
            if (deviceRef is WindowsBleDevice requestedDevice)
            {
                targetDeviceId = requestedDevice.deviceId;
            }

            if (isConnected || _isConnecting)
            {
                if (!string.IsNullOrEmpty(targetDeviceId) && targetDeviceId == _connectingDeviceId)
                {
                    return;
                }

                SELDEREXLog.Warning(SELDEREXLogCategory.Connection,
                    $"Ignoring connect attempt (single-device mode). isConnected={isConnected}, isConnecting={_isConnecting}, currentTarget={_connectingDeviceId}, incoming={targetDeviceId}",
                    this);
                return;
            }

            // Native BLE and the bridge exclude each other, so the bridge is stopped first.
            StopCompanionBridgeForNativePath("Native BLE connect requested.");
            ClearDeferredDisconnectNotification();
            _isConnecting = true;
            _connectingDeviceId = targetDeviceId;
            OnConnectionAttemptStarted?.Invoke(SELDEREX.API.DeviceState.BLE_STATE, bleStyle, "manual_ble_connect");
            StopScan();
            if (_connectAttemptTimeoutCoroutine != null)
            {
                StopCoroutine(_connectAttemptTimeoutCoroutine);
            }
            // The timeout starts before the type check; the non-Windows-device branch below stops
            // it again.
            _connectAttemptTimeoutCoroutine = StartCoroutine(ConnectAttemptTimeout(targetDeviceId));

            if (!(deviceRef is WindowsBleDevice wbd))
            {
                SELDEREXLog.Error(SELDEREXLogCategory.Connection, "ConnectToDevice deviceRef is not a WindowsBleDevice on Windows.", this);
                _isConnecting = false;
                _connectingDeviceId = null;
                if (_connectAttemptTimeoutCoroutine != null)
                {
                    StopCoroutine(_connectAttemptTimeoutCoroutine);
                    _connectAttemptTimeoutCoroutine = null;
                }
                OnBLEConnectionAttemptFailed.Invoke("InvalidWindowsDeviceReference");
                return;
            }

            // Windows version

            WinBLEManager.ConnectedDevicesName = wbd.deviceName;
            // This only starts discovery; _isConnecting stays true until InitConnected,
            // Disconnected, a cancel or ConnectAttemptTimeout clears it.
            WinBLEManager.selectedDeviceId = wbd.deviceId;

            // Start the BLE service discovery
            WinBLEManager.StartServiceScan();

            SELDEREXLog.Info(SELDEREXLogCategory.Connection, $"Windows connect logic for deviceId={wbd.deviceId}", this);
        }

        /// <summary>
        /// Empties the discovered list in place; callers holding the list see it empty.
        /// </summary>
        public void ClearDiscoveredDevices()
        {
            discoveredDevices.Clear();
        }

        /// <summary>
        /// Returns the live list; later discoveries change it.
        /// </summary>
        public List<CrossPlatformDevice> GetDiscoveredDevices()
        {
            return discoveredDevices;
        }

        bool IsDeviceAlreadyDiscovered(CrossPlatformDevice cpDev)
        {
            if (cpDev == null || string.IsNullOrEmpty(cpDev.deviceId))
                return false;
            if (discoveredDevices == null)
            {
                discoveredDevices = new List<CrossPlatformDevice>();
                return false;
            }
            return discoveredDevices.Any(d => d != null && d.deviceId == cpDev.deviceId);
        }
        /// <summary>
        /// Accepts only sanitized CrossPlatformDevice objects created by the managers.
        /// Dedup by deviceId and fires OnNewDeviceFound.
        /// </summary>
        public void AddDiscoveredDevice(CrossPlatformDevice cpDevice)
        {
            // Null devices, unsupported or empty names and empty IDs are ignored.
            if (cpDevice == null) return;

            // Defensive stage filtering & sanitization
            if (string.IsNullOrEmpty(cpDevice.deviceName) || !IsSupportedBleDeviceName(cpDevice.deviceName))
                return;
            if (string.IsNullOrEmpty(cpDevice.deviceId))
                return;
            if (discoveredDevices == null) discoveredDevices = new List<CrossPlatformDevice>();
            // Ordinal ID comparison here; only a new ID raises OnNewDeviceFound.
            if (!discoveredDevices.Any(d => d != null && d.deviceId == cpDevice.deviceId))
            {
                discoveredDevices.Add(cpDevice);
                SELDEREXLog.Info(SELDEREXLogCategory.BLE, "Added device to discovered list: " + cpDevice.deviceName, this);
                OnNewDeviceFound.Invoke(cpDevice);
            }

            // Auto-connect is checked even when the device was already listed.
            TryAutoConnectDiscoveredDevice(cpDevice);
        }

        /// <summary>
        /// Auto-connect decision for one device: an ID match connects at once, while a name match
        /// is only collected for the delayed unique-name fallback.
        /// </summary>
        private void TryAutoConnectDiscoveredDevice(CrossPlatformDevice cpDevice)
        {
            if (!_bleAutoConnectTargetActive || cpDevice == null || cpDevice.nativeDeviceRef == null)
            {
                return;
            }
            if (isConnected || _isConnecting)
            {
                return;
            }

            if (MatchesBleAutoConnectTargetId(cpDevice))
            {
                ConnectToBleAutoConnectTarget(cpDevice, "saved BLE device ID");
                return;
            }

            TrackBleAutoConnectNameFallbackCandidate(cpDevice);
        }

        /// <summary>
        /// Case-insensitive ID equality; a blank saved ID does not match.
        /// </summary>
        private bool MatchesBleAutoConnectTargetId(CrossPlatformDevice cpDevice)
        {
            return cpDevice != null &&
                   !string.IsNullOrWhiteSpace(_bleAutoConnectTargetDeviceId) &&
                   string.Equals(cpDevice.deviceId, _bleAutoConnectTargetDeviceId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive whole-name equality; a blank saved name does not match.
        /// </summary>
        private bool MatchesBleAutoConnectTargetName(CrossPlatformDevice cpDevice)
        {
            return cpDevice != null &&
                   !string.IsNullOrWhiteSpace(_bleAutoConnectTargetDeviceName) &&
                   string.Equals(cpDevice.deviceName, _bleAutoConnectTargetDeviceName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a name match under its trimmed ID and opens the 1.5 s window if none is running.
        /// </summary>
        private void TrackBleAutoConnectNameFallbackCandidate(CrossPlatformDevice cpDevice)
        {
            if (!MatchesBleAutoConnectTargetName(cpDevice) || string.IsNullOrWhiteSpace(cpDevice.deviceId))
            {
                return;
            }

            _bleAutoConnectNameFallbackCandidates[cpDevice.deviceId.Trim()] = cpDevice;
            if (_bleAutoConnectNameFallbackReadyAt < 0f)
            {
                _bleAutoConnectNameFallbackReadyAt = Time.realtimeSinceStartup + BleAutoConnectNameFallbackDelaySeconds;
            }
        }

        /// <summary>
        /// Runs each Update: once the window has passed, connects only if exactly one same-named
        /// device was collected.
        /// </summary>
        private void TryCompleteBleAutoConnectNameFallback()
        {
            if (!_bleAutoConnectTargetActive ||
                _bleAutoConnectNameFallbackReadyAt < 0f ||
                Time.realtimeSinceStartup < _bleAutoConnectNameFallbackReadyAt)
            {
                return;
            }

            // The window is consumed before any other check, so each window is judged once.
            _bleAutoConnectNameFallbackReadyAt = -1f;
            if (isConnected || _isConnecting)
            {
                return;
            }

            // Example: two devices share the saved name, so the count is 2 and nothing connects;
            // candidates and target are kept, and the next matching advertisement opens a new
            // window.
            if (_bleAutoConnectNameFallbackCandidates.Count != 1)
            {
                SELDEREXLog.Info(SELDEREXLogCategory.Connection,
                    $"Saved BLE name fallback remains manual because {_bleAutoConnectNameFallbackCandidates.Count} matching devices were discovered.",
                    this);
                return;
            }

            var first = _bleAutoConnectNameFallbackCandidates.Values.FirstOrDefault();
            if (first == null || first.nativeDeviceRef == null)
            {
                return;
            }

            ConnectToBleAutoConnectTarget(first, "unique saved BLE device name");
        }

        /// <summary>
        /// The target is cleared before connecting, so discoveries during the attempt can't start
        /// another one.
        /// </summary>
        private void ConnectToBleAutoConnectTarget(CrossPlatformDevice cpDevice, string matchReason)
        {
            SELDEREXLog.Info(SELDEREXLogCategory.Connection,
                "Auto-connecting by " + matchReason + ": " + cpDevice.deviceName + " (" + cpDevice.deviceId + ")", this);
            ClearBleAutoConnectTarget();
            ConnectToDevice(cpDevice.nativeDeviceRef);
        }

        /// <summary>
        /// Drops collected name candidates and closes the window.
        /// </summary>
        private void ResetBleAutoConnectNameFallback()
        {
            _bleAutoConnectNameFallbackCandidates.Clear();
            _bleAutoConnectNameFallbackReadyAt = -1f;
        }
        #endregion
    }
}
