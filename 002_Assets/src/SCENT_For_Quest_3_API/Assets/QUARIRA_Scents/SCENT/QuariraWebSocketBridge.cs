/*
 * Runs a local WebSocket server that lets external game clients drive a scent device.
 * SimpleWebServer callbacks are drained each frame in Update, and each new connection is checked
 * against the allowed request path. Messages from allowed clients are handled either as typed JSON
 * envelopes (hello, device status, GATT write, read, subscribe and unsubscribe) or as plain odor
 * commands. Plain commands are resolved through OdorCatalogDatabase and played through
 * ConnectionManager. Raw BLE notifications from ConnectionManager go back out to the clients
 * subscribed to that characteristic. Sets and dictionaries keyed by connection hold authorization,
 * subscription and analytics-session state. Update also retries a failed port bind with backoff,
 * restarts a stopped server while AutoStart is on, and refreshes a UI link indicator that raises
 * StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using JamesFrowen.SimpleWeb;
using Newtonsoft.Json.Linq;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class QuariraWebSocketBridge : MonoBehaviour
{
    [Header("Server")]
    [SerializeField] private string host = "127.0.0.1";
    /// <summary>
    /// SetPort clamps to the same 1..65535 range before storing.
    /// </summary>
    [SerializeField, Range(1, 65535)] private int port = 8080;
    /// <summary>
    /// Normalized before comparison, so "ws", "/ws" and "/ws/" all mean "/ws". A request to the
    /// root path "/" is accepted whatever this holds.
    /// </summary>
    [SerializeField] private string webSocketPath = "/";
    [FormerlySerializedAs("autoStartOnEnable")]
    [SerializeField, InspectorName("AutoStart")] private bool autoStart = true;
    /// <summary>
    /// Applies only when the bind fails with SocketError.AddressAlreadyInUse. Other socket errors
    /// end the retry window at once.
    /// </summary>
    [SerializeField] private bool retryBindWhenAddressInUse = true;

    [Header("SimpleWebTransport")]
    [SerializeField] private bool noDelay = true;
    /// <summary>
    /// These transport settings are passed unchanged to the TcpConfig and SimpleWebServer
    /// constructors when a server instance is built, so edits take effect on the next start.
    /// </summary>
    [SerializeField] private int sendTimeoutMs = 5000;
    [SerializeField] private int receiveTimeoutMs = 20000;
    [SerializeField] private int maxMessagesPerTick = 5000;
    [SerializeField] private int maxMessageSize = 65535;
    [SerializeField] private int handshakeMaxSize = 5000;

    [Header("App References")]
    [SerializeField] private OdorCatalogDatabase odorCatalogDatabase;

    [Header("Bridge UI")]
    [SerializeField] private TMP_Text bridgeConnectionText;
    /// <summary>
    /// Besides the serialized reference, every TMP_Text whose GameObject has exactly this name,
    /// including inactive ones, is also updated.
    /// </summary>
    [SerializeField] private string bridgeConnectionTextObjectName = "Text Game Link Status";
    [SerializeField] private Graphic bridgeConnectionIcon;
    [SerializeField] private string bridgeConnectionIconObjectName = "Icon Game Link";
    [SerializeField] private Sprite bridgeConnectedIconSprite;
    [SerializeField] private Sprite bridgeDisconnectedIconSprite;
    [SerializeField] private string bridgeConnectedLabel = "Game Link Live";
    [SerializeField] private string bridgeDisconnectedLabel = "Game Link";
    [SerializeField] private Color bridgeDisconnectedColor = new Color(0.6f, 0.6f, 0.6f, 1f);
    /// <summary>
    /// When set, Awake replaces bridgeConnectedColor with the serialized text's own color, so the
    /// scene's styling becomes the live-link color.
    /// </summary>
    [SerializeField] private bool useCurrentTextColorAsConnectedColor = true;
    [SerializeField] private Color bridgeConnectedColor = Color.green;
    [SerializeField] private bool useCurrentIconColorAsConnectedColor = true;
    [SerializeField] private Color bridgeIconConnectedColor = Color.green;
    [SerializeField] private Color bridgeIconDisconnectedColor = new Color(0.6f, 0.6f, 0.6f, 1f);

    [Header("Desktop Session")]
    [SerializeField] private bool quitApplicationAfterBridgeSessionEnds;

    [Header("Debug")]
    [SerializeField] private bool verboseLogs = true;

    /// <summary>
    /// Backoff delay is base times 2^(attempt-1), capped at the maximum: attempts 1, 2, 3, 4, 5
    /// wait 0.25, 0.5, 1, 2 and 2 seconds.
    /// </summary>
    private const float BindRetryBaseDelaySeconds = .25f;
    private const float BindRetryMaxDelaySeconds = 2f;
    /// <summary>
    /// Minimum gap between the restart attempts Update makes while AutoStart is on and the server
    /// is not running.
    /// </summary>
    private const float RuntimeRecoveryRetryIntervalSeconds = 1f;
    /// <summary>
    /// Sent back in the "protocol" field of every hello.ok reply, whatever version the client
    /// announced.
    /// </summary>
    private const int TypedProtocolVersion = 1;
    /// <summary>
    /// Used by gatt.write and gatt.subscribe when the request has no usable "service" field.
    /// </summary>
    private const string DefaultGattServiceUuid = "6e400001-b5a3-f393-e0a9-e50e24dcca9e";

    private SimpleWebServer server;
    /// <summary>
    /// Every connection the server reported, allowed or not. Notification fan-out checks it to skip
    /// subscribers that have gone away.
    /// </summary>
    private readonly HashSet<IConnection> connectedClients = new HashSet<IConnection>();
    /// <summary>
    /// Ids of connections whose request path passed IsPathAllowed. They drive
    /// HasConnectedGameClient, the UI state, the quit-after-session rule and notification delivery.
    /// </summary>
    private readonly HashSet<int> allowedClientIds = new HashSet<int>();
    private readonly Dictionary<int, string> requestPathByClientId = new Dictionary<int, string>();
    /// <summary>
    /// Subscribers per characteristic, keyed by the NormalizeUuidKey form; the comparer also
    /// ignores case.
    /// </summary>
    private readonly Dictionary<string, HashSet<IConnection>> gattSubscriptionsByCharacteristic =
        new Dictionary<string, HashSet<IConnection>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One analytics session per allowed client id, created on connect and removed when it is
    /// ended.
    /// </summary>
    private readonly Dictionary<int, BridgeAnalyticsSession> analyticsSessionsByClientId = new Dictionary<int, BridgeAnalyticsSession>();
    private readonly List<TMP_Text> bridgeConnectionTexts = new List<TMP_Text>();
    private readonly List<Graphic> bridgeConnectionIcons = new List<Graphic>();
    /// <summary>
    /// The ConnectionManager instance whose RawCharacteristicNotificationReceived event is
    /// currently subscribed. It is kept so that a changed instance can be unsubscribed before the
    /// new one is bound.
    /// </summary>
    private ConnectionManager rawNotificationManager;
    /// <summary>
    /// Set by HandleBindStartFailure when a bind retry is scheduled. Update waits for
    /// bindRetryNotBeforeRealtime, clears this flag and tries once more.
    /// </summary>
    private bool pendingBindRetry;
    private float bindRetryNotBeforeRealtime = -1f;
    private int bindRetryAttemptCount;
    /// <summary>
    /// Limits the bind-failure warning to one per failure window. It is cleared on success or when
    /// retrying stops.
    /// </summary>
    private bool hasLoggedBindFailureWindow;
    /// <summary>
    /// Realtime before which Update will not try runtime recovery again; -1 means no deadline is
    /// set.
    /// </summary>
    private float runtimeRecoveryNotBeforeRealtime = -1f;
    private bool hasLoggedRuntimeRecoveryWindow;
    /// <summary>
    /// Together with the next two flags, this gates TryQuitApplicationAfterBridgeSessionEnded: a
    /// quit needs an observed allowed session, must not have fired already and must not be
    /// suppressed by a server stop.
    /// </summary>
    private bool hasObservedAllowedBridgeSession;
    private bool hasTriggeredBridgeSessionQuit;
    private bool suppressBridgeSessionQuit;
    /// <summary>
    /// Last status published through StatusChanged. The event fires only when the running flag or
    /// the allowed-client count differs from these values.
    /// </summary>
    private bool hasPublishedBridgeStatus;
    private bool publishedServerRunning;
    private int publishedAllowedClientCount = -1;

    public event Action StatusChanged;

    public int Port => port;
    public bool IsServerRunning => server != null && server.Active;
    /// <summary>
    /// False when the server is stopped, even if allowed ids are still recorded.
    /// </summary>
    public bool HasConnectedGameClient => IsServerRunning && allowedClientIds.Count > 0;
    public int ConnectedGameClientCount => allowedClientIds.Count;
    public string WebSocketUrl => BuildWsUrl();
    public bool AutoStart
    {
        get => autoStart;
        set => autoStart = value;
    }

    private void Awake()
    {
        // Scene search fallback when no catalog was assigned. HandleLegacyOdorCommand and
        // ResolveTelemetryOdorKey repeat this lookup lazily if it still finds nothing.
        if (odorCatalogDatabase == null)
        {
            odorCatalogDatabase = FindObjectOfType<OdorCatalogDatabase>();
        }

        // References are resolved before the colors are captured below, and the capture must come
        // before UpdateBridgeConnectionVisual, which overwrites text and icon colors with the
        // disconnected state.
        ResolveBridgeConnectionTextReferences();
        ResolveBridgeConnectionIconReferences();

        if (bridgeConnectionText != null && useCurrentTextColorAsConnectedColor)
        {
            bridgeConnectedColor = bridgeConnectionText.color;
        }

        if (bridgeConnectionIcon != null && useCurrentIconColorAsConnectedColor)
        {
            bridgeIconConnectedColor = bridgeConnectionIcon.color;
        }

        UpdateBridgeConnectionVisual();
    }

    private void OnEnable()
    {
        // Each enable starts with no retry window, no recovery deadline and the quit-after-session
        // rule unarmed.
        pendingBindRetry = false;
        bindRetryNotBeforeRealtime = -1f;
        bindRetryAttemptCount = 0;
        hasLoggedBindFailureWindow = false;
        runtimeRecoveryNotBeforeRealtime = -1f;
        hasLoggedRuntimeRecoveryWindow = false;
        hasObservedAllowedBridgeSession = false;
        hasTriggeredBridgeSessionQuit = false;
        suppressBridgeSessionQuit = false;
        // The analytics event is static, so removing before adding keeps at most one subscription
        // if OnEnable runs again.
        QuariraAnalyticsService.ApplicationQuitRecording -= HandleAnalyticsApplicationQuit;
        QuariraAnalyticsService.ApplicationQuitRecording += HandleAnalyticsApplicationQuit;
        // Bound before the server starts so that GATT notifications can be forwarded as soon as
        // clients subscribe.
        BindRawNotificationManager();

        if (autoStart)
        {
            StartWebSocketServer();
        }

        UpdateBridgeConnectionVisual();
    }

    private void OnDisable()
    {
        // Teardown order: stop listening to analytics, drop retry state, unbind BLE notifications,
        // then stop the server, which also ends analytics sessions.
        QuariraAnalyticsService.ApplicationQuitRecording -= HandleAnalyticsApplicationQuit;
        CancelPendingBindRetry();
        UnbindRawNotificationManager();
        StopWebSocketServer();
        UpdateBridgeConnectionVisual();
    }

    private void OnDestroy()
    {
        // Repeats the OnDisable teardown. Each step returns early when there is nothing left to
        // release, so running after OnDisable does no harm.
        QuariraAnalyticsService.ApplicationQuitRecording -= HandleAnalyticsApplicationQuit;
        CancelPendingBindRetry();
        UnbindRawNotificationManager();
        StopWebSocketServer();
    }

    private void Update()
    {
        // Rebinding every frame picks up a ConnectionManager.instance that appears or changes
        // after enable. The call returns at once when the instance is unchanged.
        BindRawNotificationManager();
        // Drains the server's queued events, which invoke HandleClientConnected, HandleClientData,
        // HandleClientDisconnected and HandleClientError. The predicate keeps draining only while
        // this component stays active and enabled.
        server?.ProcessMessageQueue(() => isActiveAndEnabled);
        // Catches status changes that no handler reported, such as the server instance becoming
        // inactive on its own.
        RefreshBridgeConnectionVisualIfStateChanged();

        // Automatic retry and recovery happen only with AutoStart on. Otherwise a stopped server
        // stays stopped until started by hand.
        if (!autoStart || !isActiveAndEnabled)
        {
            return;
        }

        if (IsServerRunning)
        {
            runtimeRecoveryNotBeforeRealtime = -1f;
            hasLoggedRuntimeRecoveryWindow = false;
            return;
        }

        // A scheduled bind retry takes priority over runtime recovery. It fires once its deadline
        // passes, and StartWebSocketServerInternal advances the attempt count.
        if (pendingBindRetry)
        {
            if (Time.realtimeSinceStartup < bindRetryNotBeforeRealtime)
            {
                return;
            }

            pendingBindRetry = false;
            StartWebSocketServerInternal(isRetryAttempt: true);
            return;
        }

        // With no bind retry pending, restart attempts are throttled. If the last attempt was at
        // realtime 10.0, the next runs no earlier than 11.0.
        if (runtimeRecoveryNotBeforeRealtime >= 0f && Time.realtimeSinceStartup < runtimeRecoveryNotBeforeRealtime)
        {
            return;
        }

        // The deadline is set before the attempt so that a start that fails without scheduling a
        // bind retry is not repeated every frame.
        runtimeRecoveryNotBeforeRealtime = Time.realtimeSinceStartup + RuntimeRecoveryRetryIntervalSeconds;
        if (!hasLoggedRuntimeRecoveryWindow)
        {
            hasLoggedRuntimeRecoveryWindow = true;
            Log("WebSocket server not running while AutoStart is enabled; attempting runtime recovery.");
        }

        StartWebSocketServerInternal(isRetryAttempt: true);
    }

    private void RefreshBridgeConnectionVisualIfStateChanged()
    {
        // Same comparison UpdateBridgeConnectionVisual uses to decide whether to raise
        // StatusChanged, so the full UI refresh runs only when that state moved.
        bool runningNow = IsServerRunning;
        int allowedCountNow = allowedClientIds.Count;
        if (!hasPublishedBridgeStatus ||
            publishedServerRunning != runningNow ||
            publishedAllowedClientCount != allowedCountNow)
        {
            UpdateBridgeConnectionVisual();
        }
    }

    public void SetPort(int newPort)
    {
        // Out-of-range values are clamped rather than rejected: 0 becomes 1 and 70000 becomes
        // 65535.
        int sanitizedPort = Mathf.Clamp(newPort, 1, 65535);
        if (port == sanitizedPort)
        {
            return;
        }

        port = sanitizedPort;

        // A stopped server only records the new port, and the next start uses it.
        if (IsServerRunning)
        {
            Log($"Port changed to {port}; restarting server.");
            RestartWebSocketServer();
        }
    }

    [ContextMenu("Start WebSocket Server")]
    public void StartWebSocketServer()
    {
        // A manual start discards any retry window, so it counts as attempt 1 and can log a fresh
        // bind warning.
        CancelPendingBindRetry();
        StartWebSocketServerInternal(isRetryAttempt: false);
    }

    [ContextMenu("Stop WebSocket Server")]
    public void StopWebSocketServer()
    {
        CancelPendingBindRetry();
        // Disconnects handled while this instance is being torn down must not trigger the
        // quit-after-session rule. An allowed client connecting later clears the flag again.
        suppressBridgeSessionQuit = true;
        // Sessions are ended with reason "server_stopped" before the tracking state is cleared.
        EndAllBridgeAnalyticsSessions("server_stopped");

        if (server == null)
        {
            UpdateBridgeConnectionVisual();
            return;
        }

        // Stops the instance and detaches this bridge's handlers from it, so it sends no further
        // callbacks here.
        CleanupServerInstance(server, logStopErrors: true);
        server = null;
        ClearClientTrackingState();
        Log("WebSocket server stopped.");
        UpdateBridgeConnectionVisual();
    }

    [ContextMenu("Restart WebSocket Server")]
    public void RestartWebSocketServer()
    {
        // Used by SetPort so that a port change takes effect immediately.
        StopWebSocketServer();
        StartWebSocketServer();
    }

    private void HandleClientConnected(IConnection connection)
    {
        // Callbacks that arrive when no server is current are ignored.
        if (server == null || connection == null)
        {
            return;
        }

        connectedClients.Add(connection);
        string clientPath = GetClientRequestPath(connection);
        // The path is recorded for every connection, allowed or rejected. HandleClientDisconnected
        // removes it.
        requestPathByClientId[connection.Id] = clientPath;

        if (IsPathAllowed(clientPath))
        {
            allowedClientIds.Add(connection.Id);
            BeginBridgeAnalyticsSession(connection);
            hasObservedAllowedBridgeSession = true;
            // A fresh allowed connection re-arms the quit-after-session rule that a previous stop
            // suppressed.
            suppressBridgeSessionQuit = false;
            Log($"Client connected id={connection.Id} path={clientPath}");
            UpdateBridgeConnectionVisual();
            return;
        }

        // The error reply is sent before the kick so the client can learn the expected path. The
        // connection stays in connectedClients until its disconnect callback runs.
        SendJson(connection, new BridgeResponseMessage
        {
            ok = false,
            error = $"Invalid path '{clientPath}'. Use {NormalizePath(webSocketPath)}."
        });
        bool kicked = server.KickClient(connection);
        Log($"Rejected client id={connection.Id} path={clientPath} kicked={kicked}");
        UpdateBridgeConnectionVisual();
    }

    private void HandleClientDisconnected(IConnection connection)
    {
        if (connection == null)
        {
            return;
        }

        // Read before the removals below, because they erase the information the quit decision
        // needs.
        bool wasAllowed = allowedClientIds.Contains(connection.Id);
        // Ends the session as "socket_disconnected", unless HandleClientError already left an
        // EndReasonHint that takes precedence.
        EndBridgeAnalyticsSession(connection.Id, "socket_disconnected");
        RemoveConnectionFromGattSubscriptions(connection);
        connectedClients.Remove(connection);
        allowedClientIds.Remove(connection.Id);
        requestPathByClientId.Remove(connection.Id);
        Log($"Client disconnected id={connection.Id}");
        UpdateBridgeConnectionVisual();

        // Only the loss of an allowed client can quit the application; rejected clients leaving
        // never do.
        if (wasAllowed)
        {
            TryQuitApplicationAfterBridgeSessionEnded();
        }
    }

    private void HandleClientError(IConnection connection, Exception exception)
    {
        // A null connection is logged with id -1 and has no session to mark.
        int id = connection != null ? connection.Id : -1;
        if (id >= 0 && analyticsSessionsByClientId.TryGetValue(id, out BridgeAnalyticsSession session))
        {
            // The session is not closed here. The hint only changes the reason reported when the
            // disconnect later ends it.
            session.EndReasonHint = "bridge_error";
        }

        Debug.LogWarning($"[{nameof(QuariraWebSocketBridge)}] Client error id={id} error={exception}", this);
    }

    private void HandleClientData(IConnection connection, ArraySegment<byte> data)
    {
        if (connection == null || server == null)
        {
            return;
        }

        // A frame with no bytes gets a legacy-style error reply whatever format the client uses.
        if (data.Array == null || data.Count <= 0)
        {
            SendError(connection, "Empty WebSocket payload.");
            return;
        }

        // Unauthorized clients get a reply in the format they appear to use. A well-formed typed
        // message gets a typed authorization error echoing its id. A malformed typed message gets
        // its envelope error. Anything else gets a legacy JSON error.
        if (!allowedClientIds.Contains(connection.Id))
        {
            if (TryGetTypedEnvelope(
                    System.Text.Encoding.UTF8.GetString(data.Array, data.Offset, data.Count),
                    out _,
                    out _,
                    out JToken deniedRequestId,
                    out string deniedEnvelopeError,
                    out bool deniedIsTypedMessage) && deniedIsTypedMessage)
            {
                SendTypedError(connection, deniedRequestId, "Connection is not authorized for this endpoint.");
                return;
            }

            if (deniedIsTypedMessage)
            {
                SendTypedError(connection, deniedRequestId, deniedEnvelopeError);
                return;
            }

            SendJson(connection, new BridgeResponseMessage
            {
                ok = false,
                error = "Connection is not authorized for this endpoint."
            });
            return;
        }

        // Payloads are decoded as UTF-8 text.
        string json = System.Text.Encoding.UTF8.GetString(data.Array, data.Offset, data.Count);
        Log($"RX id={connection.Id}: {json}");

        // Routing: a valid typed envelope such as {"type":"hello","id":1} goes to
        // HandleTypedMessage. A malformed one gets a typed error. Any payload without a "type"
        // key, such as {"odor":"x","intensity":0.5}, falls through to the legacy odor path.
        if (TryGetTypedEnvelope(
                json,
                out JObject typedRoot,
                out string messageType,
                out JToken requestId,
                out string envelopeError,
                out bool isTypedMessage))
        {
            if (isTypedMessage)
            {
                HandleTypedMessage(connection, typedRoot, messageType, requestId);
                return;
            }
        }
        else if (isTypedMessage)
        {
            SendTypedError(connection, requestId, envelopeError);
            return;
        }

        HandleLegacyOdorCommand(connection, json);
    }

    private void HandleLegacyOdorCommand(IConnection connection, string json)
    {
        // Every check below records one scent command with a failure reason before replying with
        // an error, so session totals count rejected commands too.
        UpdateBridgeAnalyticsIdentity(connection, clientPath: "legacy_odor_json", clientRole: "legacy_client");

        if (!TryParseCommand(json, out OdorCommandMessage command, out string parseError))
        {
            // An unparsable payload has no odor or intensity to report, so it is recorded as
            // "unknown" with intensity 0.
            RecordBridgeScentCommand(connection, new TrackedOdorCommand("unknown", 0f), dispatched: false, "invalid_payload");
            SendError(connection, parseError);
            return;
        }

        if (odorCatalogDatabase == null)
        {
            // Retries the scene lookup in case the catalog appeared after Awake.
            odorCatalogDatabase = FindObjectOfType<OdorCatalogDatabase>();
        }

        if (odorCatalogDatabase == null)
        {
            RecordBridgeScentCommand(connection, new TrackedOdorCommand("unknown", command.intensity), dispatched: false, "catalog_unavailable");
            SendError(connection, "OdorCatalogDatabase not found in scene.");
            return;
        }

        if (!odorCatalogDatabase.TryGetOdorAsset(command.odor, out OdorAsset odor) || odor == null)
        {
            RecordBridgeScentCommand(connection, new TrackedOdorCommand("unknown", command.intensity), dispatched: false, "unknown_odor");
            SendError(connection, $"Unknown odor '{command.odor}'.");
            return;
        }

        // The telemetry key comes from the catalog entry's OdorKey or asset name, so it can differ
        // from the text the client sent.
        var trackedCommand = new TrackedOdorCommand(ResolveTelemetryOdorKey(command.odor), command.intensity);

        if (ConnectionManager.instance == null)
        {
            RecordBridgeScentCommand(connection, trackedCommand, dispatched: false, "connection_manager_missing");
            SendError(connection, "ConnectionManager instance not found.");
            return;
        }

        // Values up to 1 are treated as a 0..1 fraction and larger ones as a 0..255 level. For
        // example, 0.2 becomes 51 and 3 stays 3.
        int deviceIntensity = ConvertToDeviceIntensity(command.intensity);
        bool dispatched = ConnectionManager.instance.PlayOdor(odor, deviceIntensity);
        if (!dispatched)
        {
            // PlayOdor only reports false, so the recorded reason is derived afterwards from the
            // manager's connection and readiness flags.
            RecordBridgeScentCommand(connection, trackedCommand, dispatched: false, ResolvePlayOdorFailureReason(ConnectionManager.instance));
            SendError(connection, "PlayOdor was not dispatched (device may be disconnected or not ready).");
            return;
        }

        RecordBridgeScentCommand(connection, trackedCommand, dispatched: true);
        SendJson(connection, new BridgeResponseMessage
        {
            ok = true,
            odor = command.odor,
            requestedIntensity = command.intensity,
            deviceIntensity = deviceIntensity,
            message = "Odor command dispatched."
        });
        Log($"Played odor='{command.odor}' client={connection.Id} deviceIntensity={deviceIntensity}");
    }

    private void HandleTypedMessage(IConnection connection, JObject root, string messageType, JToken requestId)
    {
        // The generic "typed_client" role is recorded first. UpdateBridgeAnalyticsIdentity keeps a
        // specific role set earlier by hello instead of overwriting it with this one.
        UpdateBridgeAnalyticsIdentity(connection, clientPath: "typed_gatt", clientRole: "typed_client");

        // The type string was already trimmed by TryGetTypedEnvelope, and matching here is exact
        // and case-sensitive, so "Hello" is unsupported.
        switch (messageType)
        {
            case "hello":
                HandleTypedHello(connection, root, requestId);
                break;
            case "device.status":
                HandleTypedDeviceStatus(connection, requestId);
                break;
            case "gatt.write":
                HandleTypedGattWrite(connection, root, requestId);
                break;
            case "gatt.read":
                HandleTypedGattRead(connection, requestId);
                break;
            case "gatt.subscribe":
                HandleTypedGattSubscribe(connection, root, requestId);
                break;
            case "gatt.unsubscribe":
                HandleTypedGattUnsubscribe(connection, root, requestId);
                break;
            default:
                SendTypedError(connection, requestId, $"Unsupported message type '{messageType}'.");
                break;
        }
    }

    private void HandleTypedHello(IConnection connection, JObject root, JToken requestId)
    {
        // The role is reduced to a known set, and the protocol number is clamped to 0..1000, with
        // 0 when it is missing or not a number.
        string clientRole = NormalizeTypedClientRole(ReadOptionalString(root, "role"));
        int protocolVersion = ReadOptionalNonNegativeInt(root, "protocol");
        UpdateBridgeAnalyticsIdentity(connection, clientPath: "typed_gatt", clientRole: clientRole, protocolVersion: protocolVersion);

        // The reply type is "hello.ok", and it always reports TypedProtocolVersion regardless of
        // the version the client asked for.
        JObject response = CreateTypedResponse("hello.ok", requestId, ok: true);
        response["protocol"] = TypedProtocolVersion;
        SendTypedJson(connection, response);
    }

    private void HandleTypedDeviceStatus(IConnection connection, JToken requestId)
    {
        ConnectionManager manager = ConnectionManager.instance;
        JObject response = CreateTypedResponse("device.status", requestId, ok: true);
        // With no manager, both flags are false and no name or id is added.
        response["deviceConnected"] = manager != null && manager.isConnected;
        response["deviceReady"] = manager != null && manager.CanAcceptNextOdorCommand;

        if (manager != null)
        {
            string deviceName = manager.GetDeviceName();
            // Name and id are included only when they are not blank, so clients must treat both as
            // optional.
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                response["deviceName"] = deviceName;
            }

            string deviceId = manager.GetActiveDeviceId();
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                response["deviceId"] = deviceId;
            }
        }

        SendTypedJson(connection, response);
    }

    private void HandleTypedGattWrite(IConnection connection, JObject root, JToken requestId)
    {
        // Each validation failure replies with gatt.write.result, ok false and the specific field
        // error, and stops.
        if (!TryReadRequiredString(root, "characteristic", out string characteristicUuid, out string fieldError))
        {
            SendTypedResult(connection, "gatt.write.result", requestId, ok: false, fieldError);
            return;
        }

        if (!TryReadRequiredString(root, "bytes", out string bytesBase64, out fieldError))
        {
            SendTypedResult(connection, "gatt.write.result", requestId, ok: false, fieldError);
            return;
        }

        byte[] payload;
        try
        {
            // Invalid base64 throws FormatException, which is turned into a field error instead of
            // escaping the handler.
            payload = Convert.FromBase64String(bytesBase64);
        }
        catch (FormatException)
        {
            SendTypedResult(connection, "gatt.write.result", requestId, ok: false, "Field 'bytes' must be valid base64.");
            return;
        }

        // The payload is inspected only for analytics. The bytes sent to the device are the
        // decoded payload exactly as received.
        bool isOdorCommandPayload = TryReadTrackedOdorCommands(payload, out List<TrackedOdorCommand> trackedCommands);
        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
        {
            RecordTypedBridgeScentCommands(connection, isOdorCommandPayload, trackedCommands, dispatched: false, "connection_manager_missing");
            SendTypedResult(connection, "gatt.write.result", requestId, ok: false, "ConnectionManager instance not found.");
            return;
        }

        // Writes need IsBleConnected; device.status reports the separate isConnected flag.
        if (!manager.IsBleConnected)
        {
            RecordTypedBridgeScentCommands(connection, isOdorCommandPayload, trackedCommands, dispatched: false, "device_disconnected");
            SendTypedResult(connection, "gatt.write.result", requestId, ok: false, "GATT write requires an active BLE connection.");
            return;
        }

        string serviceUuid = ReadOptionalString(root, "service");
        if (string.IsNullOrWhiteSpace(serviceUuid))
        {
            serviceUuid = DefaultGattServiceUuid;
        }

        // Distinguishes an exception from Send from one thrown after it, such as in recording or
        // replying. A write that was already dispatched is therefore not recorded a second time as
        // failed.
        bool dispatchedToBle = false;
        try
        {
            // Both UUIDs pass through NormalizeUuidForBleApi, so braces and letter case in the
            // request do not matter.
            manager.Send(
                payload,
                NormalizeUuidForBleApi(serviceUuid),
                NormalizeUuidForBleApi(characteristicUuid));

            dispatchedToBle = true;
            RecordTypedBridgeScentCommands(connection, isOdorCommandPayload, trackedCommands, dispatched: true);
            SendTypedResult(connection, "gatt.write.result", requestId, ok: true);
        }
        catch (Exception ex)
        {
            if (!dispatchedToBle)
            {
                RecordTypedBridgeScentCommands(connection, isOdorCommandPayload, trackedCommands, dispatched: false, "gatt_write_failed");
            }

            SendTypedResult(connection, "gatt.write.result", requestId, ok: false, $"GATT write failed: {ex.Message}");
        }
    }

    private void HandleTypedGattRead(IConnection connection, JToken requestId)
    {
        // Reads are answered with ok false and a fixed message, without touching the device.
        SendTypedResult(
            connection,
            "gatt.read.result",
            requestId,
            ok: false,
            "GATT read is not supported by this Companion app build.");
    }

    private void HandleTypedGattSubscribe(IConnection connection, JObject root, JToken requestId)
    {
        // Replies to subscribe use the response type "gatt.subscribe", with ok and an optional
        // error.
        if (!TryReadRequiredString(root, "characteristic", out string characteristicUuid, out string fieldError))
        {
            SendTypedResult(connection, "gatt.subscribe", requestId, ok: false, fieldError);
            return;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null)
        {
            SendTypedResult(connection, "gatt.subscribe", requestId, ok: false, "ConnectionManager instance not found.");
            return;
        }

        if (!manager.IsBleConnected)
        {
            SendTypedResult(connection, "gatt.subscribe", requestId, ok: false, "GATT subscribe requires an active BLE connection.");
            return;
        }

        string serviceUuid = ReadOptionalString(root, "service");
        if (string.IsNullOrWhiteSpace(serviceUuid))
        {
            serviceUuid = DefaultGattServiceUuid;
        }

        // Binding here makes sure notifications for the new subscription reach
        // HandleRawCharacteristicNotification even if Update has not yet rebound this frame.
        BindRawNotificationManager();
        try
        {
            manager.SubscribeToCharacteristic(
                NormalizeUuidForBleApi(serviceUuid),
                NormalizeUuidForBleApi(characteristicUuid));

            // The routing entry is added only after SubscribeToCharacteristic returned without
            // throwing. A failed subscribe leaves no local subscriber.
            AddGattSubscription(connection, characteristicUuid);
            SendTypedResult(connection, "gatt.subscribe", requestId, ok: true);
        }
        catch (Exception ex)
        {
            SendTypedResult(connection, "gatt.subscribe", requestId, ok: false, $"GATT subscribe failed: {ex.Message}");
        }
    }

    private void HandleTypedGattUnsubscribe(IConnection connection, JObject root, JToken requestId)
    {
        if (!TryReadRequiredString(root, "characteristic", out string characteristicUuid, out string fieldError))
        {
            SendTypedResult(connection, "gatt.unsubscribe", requestId, ok: false, fieldError);
            return;
        }

        // Only the local routing entry is removed; the BLE subscription on the manager is left as
        // it is. The reply is ok even when the client was not subscribed.
        RemoveGattSubscription(connection, characteristicUuid);
        SendTypedResult(connection, "gatt.unsubscribe", requestId, ok: true);
    }

    private void BeginBridgeAnalyticsSession(IConnection connection)
    {
        // At most one session per client id; a repeated connect for the same id keeps the existing
        // session.
        if (connection == null || analyticsSessionsByClientId.ContainsKey(connection.Id))
        {
            return;
        }

        // Path and role start as "unknown" and protocol as 0, so the start event carries those
        // values. Later messages fill them in through UpdateBridgeAnalyticsIdentity.
        var session = new BridgeAnalyticsSession
        {
            SessionId = Guid.NewGuid().ToString("N"),
            StartedRealtime = Time.realtimeSinceStartup
        };
        analyticsSessionsByClientId[connection.Id] = session;

        TryRecordBridgeAnalytics(() =>
            QuariraAnalyticsService.RecordModBridgeSessionStarted(
                session.SessionId,
                session.ClientPath,
                session.ClientRole,
                session.ProtocolVersion));
    }

    private void UpdateBridgeAnalyticsIdentity(IConnection connection, string clientPath, string clientRole, int protocolVersion = 0)
    {
        if (connection == null || !analyticsSessionsByClientId.TryGetValue(connection.Id, out BridgeAnalyticsSession session))
        {
            return;
        }

        // Blank or "unknown" values never overwrite what the session already holds.
        if (!string.IsNullOrWhiteSpace(clientPath) && !string.Equals(clientPath, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            session.ClientPath = clientPath;
        }

        if (!string.IsNullOrWhiteSpace(clientRole) && !string.Equals(clientRole, "unknown", StringComparison.OrdinalIgnoreCase))
        {
            // Example: hello with role "unity-plugin" sets "unity_plugin". Each later typed
            // message then offers "typed_client", which is skipped because the session already has
            // a specific role. A legacy command's "legacy_client" still replaces it.
            bool shouldPromoteTypedClient = string.Equals(clientRole, "typed_client", StringComparison.OrdinalIgnoreCase) &&
                                             !string.Equals(session.ClientRole, "unknown", StringComparison.OrdinalIgnoreCase) &&
                                             !string.Equals(session.ClientRole, "typed_client", StringComparison.OrdinalIgnoreCase);
            if (!shouldPromoteTypedClient)
            {
                session.ClientRole = clientRole;
            }
        }

        // Zero, which means absent, leaves the stored version unchanged.
        if (protocolVersion > 0)
        {
            session.ProtocolVersion = Mathf.Clamp(protocolVersion, 0, 1000);
        }
    }

    private void RecordTypedBridgeScentCommands(
        IConnection connection,
        bool isOdorCommandPayload,
        List<TrackedOdorCommand> trackedCommands,
        bool dispatched,
        string reason = null)
    {
        // Writes whose bytes were not recognized as odor commands leave the analytics untouched.
        if (!isOdorCommandPayload || trackedCommands == null)
        {
            return;
        }

        // Each parsed entry counts separately, so one write carrying three entries adds 3 to
        // CommandsReceived.
        for (int i = 0; i < trackedCommands.Count; i++)
        {
            RecordBridgeScentCommand(connection, trackedCommands[i], dispatched, reason);
        }
    }

    private void RecordBridgeScentCommand(IConnection connection, TrackedOdorCommand trackedCommand, bool dispatched, string reason = null)
    {
        if (connection == null || !analyticsSessionsByClientId.TryGetValue(connection.Id, out BridgeAnalyticsSession session))
        {
            return;
        }

        // The counters are updated before the telemetry call. They feed the totals reported at
        // session end even if that call fails.
        session.CommandsReceived++;
        if (dispatched)
        {
            session.CommandsDispatched++;
        }
        else
        {
            session.CommandsFailed++;
        }

        // Values are copied into locals so the closure records this command's data.
        string odorKey = string.IsNullOrWhiteSpace(trackedCommand.OdorKey) ? "unknown" : trackedCommand.OdorKey;
        float intensity = trackedCommand.Intensity;
        TryRecordBridgeAnalytics(() =>
            QuariraAnalyticsService.RecordModScentCommand(
                session.SessionId,
                session.ClientPath,
                session.ClientRole,
                session.ProtocolVersion,
                odorKey,
                intensity,
                dispatched,
                reason));
    }

    private void EndBridgeAnalyticsSession(int clientId, string reason)
    {
        if (!analyticsSessionsByClientId.TryGetValue(clientId, out BridgeAnalyticsSession session))
        {
            return;
        }

        // The session is removed first, so a second end for the same id does nothing.
        analyticsSessionsByClientId.Remove(clientId);
        // A hint set by HandleClientError wins. An error followed by a disconnect is therefore
        // reported as "bridge_error".
        string finalReason = string.IsNullOrWhiteSpace(session.EndReasonHint) ? reason : session.EndReasonHint;
        // Elapsed time is rounded to whole seconds, so 12.6 s is reported as 13. Max guards
        // against a negative result.
        int elapsedSeconds = Mathf.Max(0, Mathf.RoundToInt(Time.realtimeSinceStartup - session.StartedRealtime));
        TryRecordBridgeAnalytics(() =>
            QuariraAnalyticsService.RecordModBridgeSessionEnded(
                session.SessionId,
                session.ClientPath,
                session.ClientRole,
                session.ProtocolVersion,
                elapsedSeconds,
                session.CommandsReceived,
                session.CommandsDispatched,
                session.CommandsFailed,
                finalReason));
    }

    private void EndAllBridgeAnalyticsSessions(string reason)
    {
        if (analyticsSessionsByClientId.Count == 0)
        {
            return;
        }

        // The keys are copied because EndBridgeAnalyticsSession removes entries, which would break
        // enumeration of the dictionary itself.
        List<int> clientIds = new List<int>(analyticsSessionsByClientId.Keys);
        for (int i = 0; i < clientIds.Count; i++)
        {
            EndBridgeAnalyticsSession(clientIds[i], reason);
        }
    }

    private void HandleAnalyticsApplicationQuit()
    {
        // Runs when the analytics service raises ApplicationQuitRecording, so open sessions are
        // reported with reason "app_quit".
        EndAllBridgeAnalyticsSessions("app_quit");
    }

    private void TryRecordBridgeAnalytics(Action recordAction)
    {
        if (recordAction == null)
        {
            return;
        }

        // Telemetry failures are logged and swallowed, so a failing recorder never aborts message
        // handling or teardown.
        try
        {
            recordAction.Invoke();
        }
        catch (Exception telemetryException)
        {
            Debug.LogWarning(
                $"[{nameof(QuariraWebSocketBridge)}] Analytics recording failed without interrupting bridge traffic: {telemetryException.Message}",
                this);
        }
    }

    private bool TryReadTrackedOdorCommands(byte[] payload, out List<TrackedOdorCommand> trackedCommands)
    {
        trackedCommands = null;

        // Only payloads whose second byte equals 0x14 count as odor commands. Any other payload
        // returns false and is not recorded at all.
        if (payload == null || payload.Length < 2 || payload[1] != 0x14)
        {
            return false;
        }

        trackedCommands = new List<TrackedOdorCommand>();
        // A payload that passes the first test but is shorter than four bytes or has a different
        // first byte still counts, as a single "unknown" entry with intensity 0.
        if (payload.Length < 4 || payload[0] != 0xE3)
        {
            trackedCommands.Add(new TrackedOdorCommand("unknown", 0f));
            return true;
        }

        // Byte 2 gives the body length, and the body starts at index 4. For example, a length of 7
        // covers indices 4 through 10, and a length that runs past the array yields one "unknown"
        // entry.
        int messageLength = payload[2];
        int messageEnd = 4 + messageLength;
        if (messageLength <= 0 || messageEnd > payload.Length)
        {
            trackedCommands.Add(new TrackedOdorCommand("unknown", 0f));
            return true;
        }

        int offset = 4;
        while (offset < messageEnd)
        {
            // Each entry needs at least three bytes. A shorter tail is recorded as "unknown" and
            // ends parsing.
            if (messageEnd - offset < 3)
            {
                trackedCommands.Add(new TrackedOdorCommand("unknown", 0f));
                break;
            }

            // Each entry skips one byte, reads an intensity byte, then reads name bytes up to the
            // next 0x0A. Example: body [k, 0x80, 'r','o','s','e', 0x0A] yields the name "rose",
            // resolved through ResolveTelemetryOdorKey, with intensity 128.
            offset++;
            byte intensity = payload[offset++];
            int nul = Array.IndexOf(payload, (byte)0x0A, offset, messageEnd - offset);
            // Without the 0x0A terminator, the intensity is kept but the name is "unknown", and
            // parsing stops.
            if (nul < 0)
            {
                trackedCommands.Add(new TrackedOdorCommand("unknown", intensity));
                break;
            }

            string odorNameOrKey = System.Text.Encoding.UTF8.GetString(payload, offset, nul - offset)
                .Trim('\0', ' ', '\r', '\n');
            trackedCommands.Add(new TrackedOdorCommand(ResolveTelemetryOdorKey(odorNameOrKey), intensity));
            // Parsing resumes just past the terminator, so consecutive entries are read back to
            // back.
            offset = nul + 1;
        }

        // Guarantees that a recognized payload records at least one command.
        if (trackedCommands.Count == 0)
        {
            trackedCommands.Add(new TrackedOdorCommand("unknown", 0f));
        }

        return true;
    }

    private string ResolveTelemetryOdorKey(string odorNameOrKey)
    {
        if (odorCatalogDatabase == null)
        {
            odorCatalogDatabase = FindObjectOfType<OdorCatalogDatabase>();
        }

        // Lookups go through the catalog's TryGetEntry. A missing catalog or an unmatched name
        // gives "unknown" rather than the raw client text.
        if (odorCatalogDatabase == null || !odorCatalogDatabase.TryGetEntry(odorNameOrKey, out OdorCatalogDatabase.OdorCatalogEntry entry) || entry == null)
        {
            return "unknown";
        }

        // Preference order: the entry's OdorKey, then its asset's odorName, then "unknown".
        if (!string.IsNullOrWhiteSpace(entry.OdorKey))
        {
            return entry.OdorKey;
        }

        return entry.OdorAsset != null && !string.IsNullOrWhiteSpace(entry.OdorAsset.odorName)
            ? entry.OdorAsset.odorName
            : "unknown";
    }

    private static string ResolvePlayOdorFailureReason(ConnectionManager manager)
    {
        // Checks run in order and the first match is reported. "dispatch_rejected" covers a
        // connected, ready device that still refused.
        if (manager == null)
        {
            return "connection_manager_missing";
        }

        if (!manager.isConnected)
        {
            return "device_disconnected";
        }

        if (!manager.CanAcceptNextOdorCommand)
        {
            return "device_not_ready";
        }

        return "dispatch_rejected";
    }

    private static string NormalizeTypedClientRole(string role)
    {
        if (string.IsNullOrWhiteSpace(role))
        {
            return "typed_client";
        }

        // Spaces and hyphens become underscores and case is folded. " Unity-Plugin " and "unity
        // plugin" both become "unity_plugin", and any unlisted role becomes "typed_client".
        switch (role.Trim().Replace('-', '_').Replace(' ', '_').ToLowerInvariant())
        {
            case "unity_plugin":
            case "unityplugin":
                return "unity_plugin";
            case "unreal_plugin":
            case "unrealplugin":
                return "unreal_plugin";
            case "legacy_client":
            case "legacyclient":
                return "legacy_client";
            default:
                return "typed_client";
        }
    }

    private static int ReadOptionalNonNegativeInt(JObject root, string propertyName)
    {
        JToken token = TryGetProperty(root, propertyName);
        // Missing or null gives 0. Integers are clamped to 0..1000. Other tokens are parsed from
        // their text, so "3" gives 3, -5 gives 0 and "abc" gives 0.
        if (token == null || token.Type == JTokenType.Null)
        {
            return 0;
        }

        if (token.Type == JTokenType.Integer)
        {
            return Mathf.Clamp(token.Value<int>(), 0, 1000);
        }

        return int.TryParse(token.ToString(), out int parsed) ? Mathf.Clamp(parsed, 0, 1000) : 0;
    }

    private void SendError(IConnection connection, string error)
    {
        // Legacy errors are logged as warnings as well as sent to the client.
        Debug.LogWarning($"[{nameof(QuariraWebSocketBridge)}] {error}", this);
        SendJson(connection, new BridgeResponseMessage
        {
            ok = false,
            error = error
        });
    }

    private void SendJson(IConnection connection, BridgeResponseMessage response)
    {
        // Without a live server or connection, the reply is dropped silently.
        if (server == null || connection == null)
        {
            return;
        }

        // Legacy replies are serialized from BridgeResponseMessage with JsonUtility; typed replies
        // use Newtonsoft instead.
        string json = JsonUtility.ToJson(response);
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(json);
        server.SendOne(connection, new ArraySegment<byte>(payload));
        Log($"TX id={connection.Id}: {json}");
    }

    private void SendTypedError(IConnection connection, JToken requestId, string error)
    {
        Debug.LogWarning($"[{nameof(QuariraWebSocketBridge)}] {error}", this);
        // Errors that cannot be tied to a specific operation use the response type "error".
        JObject response = CreateTypedResponse("error", requestId, ok: false);
        response["error"] = error;
        SendTypedJson(connection, response);
    }

    private void SendTypedResult(IConnection connection, string responseType, JToken requestId, bool ok, string error = null)
    {
        JObject response = CreateTypedResponse(responseType, requestId, ok);
        // An error text is attached only to failed results; successful results never carry one.
        if (!ok && !string.IsNullOrWhiteSpace(error))
        {
            response["error"] = error;
        }

        SendTypedJson(connection, response);
    }

    private void SendTypedJson(IConnection connection, JObject response)
    {
        if (server == null || connection == null || response == null)
        {
            return;
        }

        // Replies are compact single-line JSON.
        string json = response.ToString(Newtonsoft.Json.Formatting.None);
        byte[] payload = System.Text.Encoding.UTF8.GetBytes(json);
        server.SendOne(connection, new ArraySegment<byte>(payload));
        Log($"TX id={connection.Id}: {json}");
    }

    private string GetClientRequestPath(IConnection connection)
    {
        if (server == null || connection == null)
        {
            return "/";
        }

        // The path comes from the HTTP handshake request line. For example, "GET /ws?token=1
        // HTTP/1.1" yields "/ws".
        Request request = server.GetClientRequest(connection);
        if (request == null || string.IsNullOrWhiteSpace(request.RequestLine))
        {
            // Any missing or unparsable request line falls back to "/", which IsPathAllowed
            // accepts.
            return "/";
        }

        string[] parts = request.RequestLine.Split(' ');
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[1]))
        {
            return "/";
        }

        string rawPath = parts[1].Trim();
        int queryStart = rawPath.IndexOf('?');
        if (queryStart >= 0)
        {
            rawPath = rawPath.Substring(0, queryStart);
        }

        return NormalizePath(rawPath);
    }

    private bool IsPathAllowed(string requestPath)
    {
        string normalizedExpectedPath = NormalizePath(webSocketPath);
        string normalizedRequestPath = NormalizePath(requestPath);

        // The root path is always allowed. Otherwise the match is case-insensitive after
        // normalization, so with webSocketPath "scent" both "/scent" and "/SCENT/" pass.
        if (normalizedRequestPath == "/")
        {
            return true;
        }

        return string.Equals(normalizedExpectedPath, normalizedRequestPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns false only for a message that is typed but invalid; isTypedMessage then is true and
    /// error is set. True means either a valid typed envelope (isTypedMessage true, root and
    /// messageType set) or a payload that is not typed at all and belongs to the legacy path.
    /// </summary>
    private static bool TryGetTypedEnvelope(
        string json,
        out JObject root,
        out string messageType,
        out JToken requestId,
        out string error,
        out bool isTypedMessage)
    {
        root = null;
        messageType = null;
        requestId = null;
        error = null;
        isTypedMessage = false;

        // Blank text is treated as not typed and left to the legacy parser to reject.
        if (string.IsNullOrWhiteSpace(json))
        {
            return true;
        }

        try
        {
            root = JObject.Parse(json);
        }
        catch (Exception parseException)
        {
            // Keep scent payload compatibility when payload is not JSON.
            if (!LooksLikeTypedMessage(json))
            {
                return true;
            }

            // A malformed payload that mentions "type" is still treated as typed, so the reply is
            // typed and echoes whatever id can be salvaged from the raw text.
            isTypedMessage = true;
            requestId = TryExtractMalformedRequestId(json);
            error = $"Invalid typed JSON: {parseException.Message}";
            return false;
        }

        // The "type" key is matched case-insensitively. JSON without it is a legacy command.
        if (!root.TryGetValue("type", StringComparison.OrdinalIgnoreCase, out JToken typeToken))
        {
            return true;
        }

        isTypedMessage = true;

        // The id is captured before "type" is validated, so even the envelope error replies can
        // echo it.
        requestId = TryGetProperty(root, "id");
        if (typeToken == null || typeToken.Type == JTokenType.Null)
        {
            error = "Missing required field 'type'.";
            return false;
        }

        if (typeToken.Type != JTokenType.String)
        {
            error = "Field 'type' must be a string.";
            return false;
        }

        // Surrounding whitespace is removed here, so " hello " dispatches as "hello".
        messageType = ((string)typeToken)?.Trim();
        if (string.IsNullOrWhiteSpace(messageType))
        {
            error = "Missing required field 'type'.";
            return false;
        }

        return true;
    }

    private static bool TryParseCommand(string json, out OdorCommandMessage command, out string error)
    {
        command = null;
        error = null;

        if (string.IsNullOrWhiteSpace(json))
        {
            error = "JSON payload is empty.";
            return false;
        }

        try
        {
            // JsonUtility keeps the field initializer for keys that are absent, so a command
            // without "intensity" plays at 1, which maps to device level 255.
            command = JsonUtility.FromJson<OdorCommandMessage>(json);
        }
        catch (Exception parseException)
        {
            error = $"Invalid JSON: {parseException.Message}";
            return false;
        }

        if (command == null)
        {
            error = "Unable to parse payload.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(command.odor))
        {
            error = "Missing required field 'odor'.";
            return false;
        }

        // Non-finite values are rejected here. Negative and large finite values are accepted and
        // clamped later by ConvertToDeviceIntensity.
        if (float.IsNaN(command.intensity) || float.IsInfinity(command.intensity))
        {
            error = "Field 'intensity' must be a finite number.";
            return false;
        }

        return true;
    }

    private static JObject CreateTypedResponse(string responseType, JToken requestId, bool ok)
    {
        var response = new JObject
        {
            ["type"] = responseType,
            ["ok"] = ok
        };

        // Echoes the request's id, string or number, so the client can match the reply. A missing
        // or null id is left out of the response.
        if (requestId != null && requestId.Type != JTokenType.Null)
        {
            response["id"] = requestId.DeepClone();
        }

        return response;
    }

    private static bool TryReadRequiredString(JObject root, string fieldName, out string value, out string error)
    {
        value = null;
        error = null;

        // Three distinct errors: missing or null, not a string (for example a number), and blank
        // after trimming, as with "  ".
        JToken token = TryGetProperty(root, fieldName);
        if (token == null || token.Type == JTokenType.Null)
        {
            error = $"Missing required field '{fieldName}'.";
            return false;
        }

        if (token.Type != JTokenType.String)
        {
            error = $"Field '{fieldName}' must be a string.";
            return false;
        }

        value = ((string)token)?.Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            error = $"Field '{fieldName}' cannot be empty.";
            return false;
        }

        return true;
    }

    private static bool TryGetManager(out ConnectionManager manager, out string error)
    {
        // Fails with the same "ConnectionManager instance not found." text that the handlers send.
        manager = ConnectionManager.instance;
        error = null;
        if (manager == null)
        {
            error = "ConnectionManager instance not found.";
            return false;
        }

        return true;
    }

    private static bool TryGetConnectedManager(out ConnectionManager manager, out string error)
    {
        if (!TryGetManager(out manager, out error))
        {
            return false;
        }

        // Checks isConnected rather than IsBleConnected.
        if (!manager.isConnected)
        {
            error = "Device is not connected.";
            return false;
        }

        return true;
    }

    private static string ReadOptionalString(JObject root, string fieldName)
    {
        JToken token = TryGetProperty(root, fieldName);
        if (token == null || token.Type == JTokenType.Null)
        {
            return null;
        }

        // Non-string tokens are converted to their text, so "service": 5 reads as "5". Missing or
        // null gives null.
        if (token.Type != JTokenType.String)
        {
            return token.ToString().Trim();
        }

        return ((string)token)?.Trim();
    }

    private static JToken TryGetProperty(JObject root, string fieldName)
    {
        if (root == null || string.IsNullOrWhiteSpace(fieldName))
        {
            return null;
        }

        // Property names are matched case-insensitively, so "ID" and "Characteristic" are
        // accepted.
        return root.TryGetValue(fieldName, StringComparison.OrdinalIgnoreCase, out JToken token)
            ? token
            : null;
    }

    private static bool LooksLikeTypedMessage(string json)
    {
        // Matches a quoted type key followed by a colon anywhere in the text, even nested or in
        // truncated JSON such as {"type": "hello",
        return !string.IsNullOrWhiteSpace(json) && Regex.IsMatch(json, "\"type\"\\s*:", RegexOptions.CultureInvariant);
    }

    private static JToken TryExtractMalformedRequestId(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Takes the first "id" key whose value is a quoted string without embedded quotes or an
        // integer. For example, "id": "abc" gives the string "abc" and "id": 42 gives the number
        // 42.
        Match idMatch = Regex.Match(json, "\"id\"\\s*:\\s*(\"(?<string>[^\"]*)\"|(?<number>-?\\d+))", RegexOptions.CultureInvariant);
        if (!idMatch.Success)
        {
            return null;
        }

        Group stringGroup = idMatch.Groups["string"];
        if (stringGroup.Success)
        {
            return new JValue(stringGroup.Value);
        }

        Group numberGroup = idMatch.Groups["number"];
        // An integer too large for long fails TryParse, so no id is echoed.
        if (numberGroup.Success && long.TryParse(numberGroup.Value, out long numberId))
        {
            return new JValue(numberId);
        }

        return null;
    }

    private void BindRawNotificationManager()
    {
        ConnectionManager resolvedManager = ConnectionManager.instance;
        // Rebinding happens only when the singleton instance changed, including a change to null,
        // and the old instance is always unsubscribed first.
        if (rawNotificationManager == resolvedManager)
        {
            return;
        }

        UnbindRawNotificationManager();
        rawNotificationManager = resolvedManager;
        if (rawNotificationManager != null)
        {
            rawNotificationManager.RawCharacteristicNotificationReceived += HandleRawCharacteristicNotification;
        }
    }

    private void UnbindRawNotificationManager()
    {
        if (rawNotificationManager == null)
        {
            return;
        }

        rawNotificationManager.RawCharacteristicNotificationReceived -= HandleRawCharacteristicNotification;
        rawNotificationManager = null;
    }

    private void AddGattSubscription(IConnection connection, string characteristicUuid)
    {
        if (connection == null)
        {
            return;
        }

        // Keys use the NormalizeUuidKey form, so "{6E40...}" and "6e40..." share one subscriber
        // set. The HashSet ignores repeated subscribes.
        string normalizedUuid = NormalizeUuidKey(characteristicUuid);
        if (string.IsNullOrEmpty(normalizedUuid))
        {
            return;
        }

        if (!gattSubscriptionsByCharacteristic.TryGetValue(normalizedUuid, out HashSet<IConnection> subscribers))
        {
            subscribers = new HashSet<IConnection>();
            gattSubscriptionsByCharacteristic[normalizedUuid] = subscribers;
        }

        subscribers.Add(connection);
    }

    private void RemoveGattSubscription(IConnection connection, string characteristicUuid)
    {
        if (connection == null)
        {
            return;
        }

        string normalizedUuid = NormalizeUuidKey(characteristicUuid);
        if (string.IsNullOrEmpty(normalizedUuid))
        {
            return;
        }

        if (!gattSubscriptionsByCharacteristic.TryGetValue(normalizedUuid, out HashSet<IConnection> subscribers))
        {
            return;
        }

        subscribers.Remove(connection);
        // Empty sets are removed so that the dictionary only holds characteristics that still have
        // subscribers.
        if (subscribers.Count == 0)
        {
            gattSubscriptionsByCharacteristic.Remove(normalizedUuid);
        }
    }

    private void RemoveConnectionFromGattSubscriptions(IConnection connection)
    {
        if (connection == null || gattSubscriptionsByCharacteristic.Count == 0)
        {
            return;
        }

        // Keys are collected and removed after the loop because removing from the dictionary
        // during foreach would throw.
        List<string> emptySubscriptionKeys = null;
        foreach (KeyValuePair<string, HashSet<IConnection>> entry in gattSubscriptionsByCharacteristic)
        {
            entry.Value.Remove(connection);
            if (entry.Value.Count == 0)
            {
                emptySubscriptionKeys ??= new List<string>();
                emptySubscriptionKeys.Add(entry.Key);
            }
        }

        if (emptySubscriptionKeys == null)
        {
            return;
        }

        for (int i = 0; i < emptySubscriptionKeys.Count; i++)
        {
            gattSubscriptionsByCharacteristic.Remove(emptySubscriptionKeys[i]);
        }
    }

    private void HandleRawCharacteristicNotification(string characteristicUuid, byte[] data)
    {
        string normalizedUuid = NormalizeUuidKey(characteristicUuid);
        if (string.IsNullOrEmpty(normalizedUuid) || data == null)
        {
            return;
        }

        // Notifications for characteristics nobody subscribed to are dropped.
        if (!gattSubscriptionsByCharacteristic.TryGetValue(normalizedUuid, out HashSet<IConnection> subscribers) || subscribers.Count == 0)
        {
            return;
        }

        // Built once and serialized separately for each subscriber. The characteristic field
        // carries the normalized lowercase form, not the spelling the client used when
        // subscribing.
        var notification = new JObject
        {
            ["type"] = "gatt.notify",
            ["characteristic"] = normalizedUuid,
            ["bytes"] = Convert.ToBase64String(data)
        };

        List<IConnection> deadConnections = null;
        foreach (IConnection subscriber in subscribers)
        {
            // Subscribers that are no longer connected or allowed are skipped and pruned after the
            // loop, since the set cannot change while it is being enumerated.
            if (subscriber == null || !connectedClients.Contains(subscriber) || !allowedClientIds.Contains(subscriber.Id))
            {
                deadConnections ??= new List<IConnection>();
                deadConnections.Add(subscriber);
                continue;
            }

            SendTypedJson(subscriber, notification);
        }

        if (deadConnections == null)
        {
            return;
        }

        for (int i = 0; i < deadConnections.Count; i++)
        {
            subscribers.Remove(deadConnections[i]);
        }

        if (subscribers.Count == 0)
        {
            gattSubscriptionsByCharacteristic.Remove(normalizedUuid);
        }
    }

    private static string NormalizeUuidForBleApi(string uuid)
    {
        // Uses the same normalization as the subscription keys, so the UUIDs sent to the BLE API
        // and those in the routing table agree.
        return NormalizeUuidKey(uuid);
    }

    private static string NormalizeUuidKey(string uuid)
    {
        if (string.IsNullOrWhiteSpace(uuid))
        {
            return string.Empty;
        }

        // Trims, strips one pair of enclosing braces, and lowercases: " {6E40-AB} " becomes
        // "6e40-ab". Blank input becomes an empty string, which callers treat as no key.
        string normalized = uuid.Trim();
        if (normalized.StartsWith("{", StringComparison.Ordinal) &&
            normalized.EndsWith("}", StringComparison.Ordinal) &&
            normalized.Length > 2)
        {
            normalized = normalized.Substring(1, normalized.Length - 2);
        }

        return normalized.ToLowerInvariant();
    }

    private static int ConvertToDeviceIntensity(float requestedIntensity)
    {
        // Exactly 1 maps to 255 and 0.5 to about 128, while 2 maps to level 2. Negative values
        // clamp to 0 and values above 255 clamp to 255.
        if (requestedIntensity <= 1f)
        {
            return Mathf.Clamp(Mathf.RoundToInt(requestedIntensity * 255f), 0, 255);
        }

        return Mathf.Clamp(Mathf.RoundToInt(requestedIntensity), 0, 255);
    }

    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "/";
        }

        // Adds a leading slash and strips trailing ones, so " api/ws// " becomes "/api/ws". Blank
        // input becomes "/".
        string normalized = path.Trim();
        if (normalized == "/")
        {
            return "/";
        }

        string withLeading = normalized.StartsWith("/", StringComparison.Ordinal) ? normalized : "/" + normalized;
        while (withLeading.Length > 1 && withLeading.EndsWith("/", StringComparison.Ordinal))
        {
            withLeading = withLeading.Substring(0, withLeading.Length - 1);
        }

        return withLeading;
    }

    private static bool HostIsLocalLoopback(string inputHost)
    {
        if (string.IsNullOrWhiteSpace(inputHost))
        {
            // A blank host counts as loopback, matching BuildWsUrl's fallback to 127.0.0.1.
            return true;
        }

        string normalized = inputHost.Trim();
        return string.Equals(normalized, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(normalized, "::1", StringComparison.OrdinalIgnoreCase);
    }

    private string BuildWsUrl()
    {
        string resolvedHost = string.IsNullOrWhiteSpace(host) ? "127.0.0.1" : host.Trim();
        return $"ws://{resolvedHost}:{port}{NormalizePath(webSocketPath)}";
    }

    private bool CanAcquirePortForServerStart(out SocketException bindException)
    {
        bindException = null;
        TcpListener probe = null;
        try
        {
            // Opens and immediately closes a listener on the port, so an occupied port shows up as
            // a SocketException before any server instance is built.
            probe = TcpListener.Create(port);
            probe.Start();
            return true;
        }
        catch (SocketException probeException)
        {
            bindException = probeException;
            return false;
        }
        finally
        {
            // The probe is closed whether or not it bound, and errors from closing are ignored.
            try
            {
                probe?.Stop();
            }
            catch
            {
                // Best effort close only.
            }
        }
    }

    private void StartWebSocketServerInternal(bool isRetryAttempt)
    {
        // Calling start on a running server only logs and refreshes the UI.
        if (IsServerRunning)
        {
            Log("WebSocket server already running at " + BuildWsUrl());
            UpdateBridgeConnectionVisual();
            return;
        }

        if (!HostIsLocalLoopback(host))
        {
            Debug.LogWarning($"[{nameof(QuariraWebSocketBridge)}] Host '{host}' is not loopback. SimpleWebServer listens by port only; defaulting to local host usage.", this);
        }

        // An inactive leftover instance is torn down first. Its sessions are ended as
        // "server_stopped" and the quit rule is suppressed for its disconnects.
        if (server != null)
        {
            suppressBridgeSessionQuit = true;
            EndAllBridgeAnalyticsSessions("server_stopped");
            CleanupServerInstance(server, logStopErrors: true);
            server = null;
        }

        // Retries continue the window's count: after two failed attempts, bindRetryAttemptCount is
        // 2 and this attempt is 3. Manual starts always count as 1.
        int current_attempt_number = isRetryAttempt ? bindRetryAttemptCount + 1 : 1;

        // A failed probe goes through the same failure handling as a failed Start, including the
        // backoff retry.
        if (!CanAcquirePortForServerStart(out SocketException probeBindException))
        {
            HandleBindStartFailure(probeBindException, current_attempt_number);
            UpdateBridgeConnectionVisual();
            return;
        }

        TcpConfig tcpConfig = new TcpConfig(noDelay, sendTimeoutMs, receiveTimeoutMs);
        var sslConfig = new SslConfig(false, string.Empty, string.Empty, SslProtocols.None);
        server = new SimpleWebServer(maxMessagesPerTick, tcpConfig, maxMessageSize, handshakeMaxSize, sslConfig);
        server.onConnect += HandleClientConnected;
        server.onDisconnect += HandleClientDisconnected;
        server.onData += HandleClientData;
        server.onError += HandleClientError;
        // Tracking state is cleared before Start so that ids from an earlier instance cannot carry
        // over into the new one.
        ClearClientTrackingState();

        try
        {
            server.Start((ushort)port);
            if (hasLoggedBindFailureWindow && bindRetryAttemptCount > 0)
            {
                Log($"WebSocket bind recovered on port {port} after {bindRetryAttemptCount} retry attempts.");
            }
            if (hasLoggedRuntimeRecoveryWindow)
            {
                Log("WebSocket runtime recovery succeeded.");
            }
            // Success closes both the bind-retry window and the runtime-recovery window.
            bindRetryAttemptCount = 0;
            pendingBindRetry = false;
            bindRetryNotBeforeRealtime = -1f;
            hasLoggedBindFailureWindow = false;
            runtimeRecoveryNotBeforeRealtime = -1f;
            hasLoggedRuntimeRecoveryWindow = false;
            Log($"WebSocket server started at {BuildWsUrl()} (listens on port {port})");
        }
        catch (SocketException socketException)
        {
            HandleBindStartFailure(socketException, current_attempt_number);
        }
        catch (Exception startException)
        {
            Debug.LogWarning($"[{nameof(QuariraWebSocketBridge)}] Failed to start server on port {port}: {startException.Message}", this);
            CleanupServerInstance(server, logStopErrors: false);
            server = null;
            pendingBindRetry = false;
            bindRetryAttemptCount = 0;
            bindRetryNotBeforeRealtime = -1f;
            hasLoggedBindFailureWindow = false;
            runtimeRecoveryNotBeforeRealtime = Time.realtimeSinceStartup + RuntimeRecoveryRetryIntervalSeconds;
            hasLoggedRuntimeRecoveryWindow = true;
        }

        UpdateBridgeConnectionVisual();
    }

    private void HandleBindStartFailure(SocketException socketException, int attemptNumber)
    {
        // A retry is scheduled only for an address already in use, with retries enabled, AutoStart
        // on and the component active.
        bool canRetry = socketException.SocketErrorCode == SocketError.AddressAlreadyInUse && retryBindWhenAddressInUse
                        && autoStart && isActiveAndEnabled;

        if (canRetry)
        {
            // The attempt number sets the delay: attempt 3 gives 0.25 × 2^2 = 1 s, and attempt 5
            // gives 4 s, which is capped at 2 s.
            float retryDelaySeconds = Mathf.Min(BindRetryBaseDelaySeconds * Mathf.Pow(2f, Mathf.Max(0, attemptNumber - 1)), BindRetryMaxDelaySeconds);
            pendingBindRetry = true;
            bindRetryAttemptCount = attemptNumber;
            bindRetryNotBeforeRealtime = Time.realtimeSinceStartup + retryDelaySeconds;

            // One warning per failure window; later failures in the same window are silent.
            if (!hasLoggedBindFailureWindow)
            {
                hasLoggedBindFailureWindow = true;
                Debug.LogWarning(
                    $"[{nameof(QuariraWebSocketBridge)}] Failed to bind WebSocket server on port {port}: {socketException.Message}. Retrying in {retryDelaySeconds:0.00}s (further retries in this failure window are muted).",
                    this);
            }
        }
        else
        {
            // When retries are not allowed, the window is closed and a warning is logged for every
            // attempt. If AutoStart is on, Update's once-per-second recovery still tries again.
            pendingBindRetry = false;
            bindRetryAttemptCount = 0;
            bindRetryNotBeforeRealtime = -1f;
            hasLoggedBindFailureWindow = false;
            Debug.LogWarning(
                $"[{nameof(QuariraWebSocketBridge)}] Failed to bind WebSocket server on port {port} (attempt {attemptNumber}): {socketException.Message}.",
                this);
        }

        // The server may already be null when the probe failed; CleanupServerInstance ignores
        // null.
        CleanupServerInstance(server, logStopErrors: false);
        server = null;
    }

    private void CancelPendingBindRetry()
    {
        // Also clears the runtime-recovery deadline, so Update may try to recover on the very next
        // frame if AutoStart is on.
        pendingBindRetry = false;
        bindRetryNotBeforeRealtime = -1f;
        bindRetryAttemptCount = 0;
        hasLoggedBindFailureWindow = false;
        runtimeRecoveryNotBeforeRealtime = -1f;
        hasLoggedRuntimeRecoveryWindow = false;
    }

    private void ClearClientTrackingState()
    {
        // Connection, authorization, path and subscription state is cleared, but analytics
        // sessions are not; callers end those separately.
        connectedClients.Clear();
        allowedClientIds.Clear();
        requestPathByClientId.Clear();
        gattSubscriptionsByCharacteristic.Clear();
    }

    private void TryQuitApplicationAfterBridgeSessionEnded()
    {
        // Each condition must hold: the option is set, no stop is suppressing the quit, no quit
        // was already triggered, an allowed client was seen, none remain, and the component is
        // active.
        if (!quitApplicationAfterBridgeSessionEnds ||
            suppressBridgeSessionQuit ||
            hasTriggeredBridgeSessionQuit ||
            !hasObservedAllowedBridgeSession ||
            allowedClientIds.Count > 0 ||
            !isActiveAndEnabled)
        {
            return;
        }

        // Set before Application.Quit so the quit is requested at most once per enable.
        hasTriggeredBridgeSessionQuit = true;
        Log("Allowed bridge session ended; quitting application.");
        Application.Quit();
    }

    private void CleanupServerInstance(SimpleWebServer serverInstance, bool logStopErrors)
    {
        if (serverInstance == null)
        {
            return;
        }

        try
        {
            // The handlers are detached even when Stop throws. Stop errors are logged only on the
            // explicit stop and stale-instance paths.
            serverInstance.Stop();
        }
        catch (Exception stopException)
        {
            if (logStopErrors)
            {
                Debug.LogWarning($"[{nameof(QuariraWebSocketBridge)}] Error while stopping server: {stopException.Message}", this);
            }
        }

        serverInstance.onConnect -= HandleClientConnected;
        serverInstance.onDisconnect -= HandleClientDisconnected;
        serverInstance.onData -= HandleClientData;
        serverInstance.onError -= HandleClientError;
    }

    private void ResolveBridgeConnectionTextReferences()
    {
        bridgeConnectionTexts.Clear();
        AddBridgeConnectionText(bridgeConnectionText);

        if (string.IsNullOrWhiteSpace(bridgeConnectionTextObjectName))
        {
            return;
        }

        // The search includes inactive objects and matches the GameObject name exactly, with case
        // counting. Duplicates of the serialized reference are skipped.
        TMP_Text[] candidates = FindObjectsOfType<TMP_Text>(true);
        for (int i = 0; i < candidates.Length; i++)
        {
            TMP_Text candidate = candidates[i];
            if (candidate == null || !string.Equals(candidate.gameObject.name, bridgeConnectionTextObjectName, StringComparison.Ordinal))
            {
                continue;
            }

            AddBridgeConnectionText(candidate);
        }

        // When no text was assigned, the first match becomes the primary one. Awake reads its
        // color for the connected state.
        if (bridgeConnectionText == null && bridgeConnectionTexts.Count > 0)
        {
            bridgeConnectionText = bridgeConnectionTexts[0];
        }
    }

    private void ResolveBridgeConnectionIconReferences()
    {
        bridgeConnectionIcons.Clear();
        AddBridgeConnectionIcon(bridgeConnectionIcon);

        if (string.IsNullOrWhiteSpace(bridgeConnectionIconObjectName))
        {
            return;
        }

        // Same name-based search as for texts, applied to any UI Graphic.
        Graphic[] candidates = FindObjectsOfType<Graphic>(true);
        for (int i = 0; i < candidates.Length; i++)
        {
            Graphic candidate = candidates[i];
            if (candidate == null || !string.Equals(candidate.gameObject.name, bridgeConnectionIconObjectName, StringComparison.Ordinal))
            {
                continue;
            }

            AddBridgeConnectionIcon(candidate);
        }

        if (bridgeConnectionIcon == null && bridgeConnectionIcons.Count > 0)
        {
            bridgeConnectionIcon = bridgeConnectionIcons[0];
        }
    }

    private void AddBridgeConnectionText(TMP_Text candidate)
    {
        if (candidate != null && !bridgeConnectionTexts.Contains(candidate))
        {
            bridgeConnectionTexts.Add(candidate);
        }
    }

    private void AddBridgeConnectionIcon(Graphic candidate)
    {
        if (candidate != null && !bridgeConnectionIcons.Contains(candidate))
        {
            bridgeConnectionIcons.Add(candidate);
        }
    }

    private void UpdateBridgeConnectionVisual()
    {
        // Empty lists are resolved again on each update, so indicators created after Awake are
        // found once they exist.
        if (bridgeConnectionTexts.Count == 0)
        {
            ResolveBridgeConnectionTextReferences();
        }

        if (bridgeConnectionIcons.Count == 0)
        {
            ResolveBridgeConnectionIconReferences();
        }

        // Linked means the server is running and at least one allowed client is connected.
        bool linked = HasConnectedGameClient;

        for (int i = 0; i < bridgeConnectionTexts.Count; i++)
        {
            TMP_Text connectionText = bridgeConnectionTexts[i];
            if (connectionText == null)
            {
                continue;
            }

            connectionText.text = linked ? bridgeConnectedLabel : bridgeDisconnectedLabel;
            connectionText.color = linked ? bridgeConnectedColor : bridgeDisconnectedColor;
        }

        for (int i = 0; i < bridgeConnectionIcons.Count; i++)
        {
            Graphic iconGraphic = bridgeConnectionIcons[i];
            if (iconGraphic == null)
            {
                continue;
            }

            // Icons are always shown; only their sprite or tint reflects the state.
            iconGraphic.gameObject.SetActive(true);

            Image iconImage = iconGraphic as Image;
            Sprite stateSprite = linked ? bridgeConnectedIconSprite : bridgeDisconnectedIconSprite;
            // With a state sprite on an Image, the sprite is swapped and the tint is reset to
            // white so the sprite shows its own colors. Other graphics, or a missing sprite, fall
            // back to tinting.
            if (iconImage != null && stateSprite != null)
            {
                iconImage.sprite = stateSprite;
                iconImage.color = Color.white;
            }
            else
            {
                iconGraphic.color = linked ? bridgeIconConnectedColor : bridgeIconDisconnectedColor;
            }
        }

        bool runningNow = IsServerRunning;
        int allowedCountNow = allowedClientIds.Count;
        // StatusChanged is raised only when the running flag or the allowed-client count changed
        // since the last publication, not on every UI refresh.
        if (!hasPublishedBridgeStatus ||
            publishedServerRunning != runningNow ||
            publishedAllowedClientCount != allowedCountNow)
        {
            hasPublishedBridgeStatus = true;
            publishedServerRunning = runningNow;
            publishedAllowedClientCount = allowedCountNow;
            StatusChanged?.Invoke();
        }
    }

    private void Log(string message)
    {
        // Only informational logs are gated by verboseLogs; warnings are always written.
        if (!verboseLogs)
        {
            return;
        }

        Debug.Log($"[{nameof(QuariraWebSocketBridge)}] {message}", this);
    }

    /// <summary>
    /// Legacy request shape, for example {"odor":"rose","intensity":0.5}. The odor is looked up
    /// through OdorCatalogDatabase.TryGetOdorAsset.
    /// </summary>
    [Serializable]
    private class OdorCommandMessage
    {
        public string odor;
        public float intensity = 1f;
    }

    /// <summary>
    /// Legacy reply. On failure only ok and error are filled; on a dispatched command, the odor,
    /// both intensities and the message are filled.
    /// </summary>
    [Serializable]
    private class BridgeResponseMessage
    {
        public bool ok;
        public string error;
        public string odor;
        public float requestedIntensity;
        public int deviceIntensity;
        public string message;
    }

    /// <summary>
    /// Per-client analytics record. Identity fields are refined by later messages, the counters are
    /// summed by RecordBridgeScentCommand, and everything is reported once when the session ends.
    /// </summary>
    private sealed class BridgeAnalyticsSession
    {
        public string SessionId;
        public string ClientPath = "unknown";
        public string ClientRole = "unknown";
        public float StartedRealtime;
        public int ProtocolVersion;
        public int CommandsReceived;
        public int CommandsDispatched;
        public int CommandsFailed;
        public string EndReasonHint;
    }

    /// <summary>
    /// Intensity is the value as received: the client's float on the legacy path, or the raw
    /// payload byte on GATT writes.
    /// </summary>
    private struct TrackedOdorCommand
    {
        public string OdorKey;
        public float Intensity;

        public TrackedOdorCommand(string odorKey, float intensity)
        {
            OdorKey = odorKey;
            Intensity = intensity;
        }
    }
}
