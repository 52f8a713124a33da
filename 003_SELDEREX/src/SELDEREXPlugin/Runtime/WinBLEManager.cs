/*
 * Connects a Unity component to a native Windows BLE library through BleApi. It starts and stops
 * device, service and characteristic scans, polls their results in Update, writes payloads and
 * routes incoming notifications to ConnectionManagerRef. Most native calls go through guarded
 * helpers that disable the native API after an exception, after which the guarded entry points
 * return early. Static delegates and the static _instance link native callbacks to the live
 * component, and callback work is forwarded to the main thread through
 * Helper.MainThreadDispatcher. The lifecycle runs Awake (host check), Start (callback
 * registration), OnDisable and OnEnable (unregister and re-register), then OnDestroy or
 * OnApplicationQuit (one-time native shutdown).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Runtime.InteropServices;
using UnityEngine.Scripting.APIUpdating;

using AOT;

// General management Class for BLE attributes
// uses BleApi.cs & BleWinrtDll.dll
namespace SELDEREX
{
    [MovedFrom(true, "", null, null)]
    public class WinBLEManager : MonoBehaviour
    {
        /// <summary>
        /// Static so the static native callback handlers can reach the live component. It is set in
        /// Start and cleared on shutdown or by ResetRuntimeState, so callbacks that arrive with no
        /// instance are dropped.
        /// </summary>
        private static WinBLEManager _instance;
        /// <summary>
        /// Set once ShutdownNativeBle has run. It makes shutdown idempotent across
        /// OnApplicationQuit and OnDestroy, and it stops OnDisable and OnEnable from touching
        /// native state afterwards.
        /// </summary>
        private bool _nativeShutdown;
        /// <summary>
        /// Starts true and is cleared by DisableNativeApi. Every IsRuntimeAvailable check reads it,
        /// so once it is false the guarded scans, writes and queries return early or report
        /// failure.
        /// </summary>
        private bool _nativeApiAvailable = true;
        private string _nativeApiUnavailableReason;
        /// <summary>
        /// Set just before native calls. Teardown unsubscribes, stops scanning and calls
        /// BleApi.Quit only when it is true, so a component whose host was rejected in Awake never
        /// calls into the DLL while shutting down.
        /// </summary>
        private bool _nativeApiTouched;
        /// <summary>
        /// Size of the fixed buffer handed to native SendData. TryCreateNativeData rejects larger
        /// payloads, and GetMaxWritePayloadBytes caps its result to this value.
        /// </summary>
        private const int NativePayloadCapacity = 512;
        /// <summary>
        /// Upper bound on the AVAILABLE device results handled in one Update, so a long native
        /// queue is spread over several frames.
        /// </summary>
        private const int MaxDeviceUpdatesPerFrame = 64;
        /// <summary>
        /// Window, in unscaled seconds, during which a native disconnect callback for the device
        /// that Disconnect just released is swallowed instead of being treated as unexpected.
        /// </summary>
        private const float ExpectedLocalDisconnectCallbackLifetimeSeconds = 10.0f;
        /// <summary>
        /// The delegates are kept in static fields so the garbage collector cannot reclaim them
        /// while native code still holds their function pointers. _callbacksRegistered records
        /// whether they were handed over.
        /// </summary>
        private static BleApi.DeviceDisconnectCallback _disconnectCallback;
        private static BleApi.DeviceConnectedCallback _connectCallback;
        private static BleApi.DataChangedCallback_Unity _dataChangedCallback;
        private static bool _callbacksRegistered;

        /// <summary>
        /// Each flag is set when the matching native start succeeds and cleared when Update sees
        /// FINISHED or when pending work is cleared. Update polls only the scans whose flags are
        /// true.
        /// </summary>
        public bool isScanningDevices = false;
        public bool isScanningServices = false;
        public bool isScanningCharacteristics = false;
        public bool isSubscribed = false;

        public string ConnectedDevicesName;
        /// <summary>
        /// Target of scans, subscribes, writes and disconnects. Callers must assign it before
        /// StartServiceScan, Subscribe or SendData, because TryCreateNativeData refuses to send
        /// without it.
        /// </summary>
        public string selectedDeviceId;
        /// <summary>
        /// Filled by the service scan only when ION_Service is found, and read by
        /// StartCharacteristicScan.
        /// </summary>
        public string selectedServiceId;
        public string selectedCharacteristicId;

        #region UUID
        private string ION_Service = "{6e400001-b5a3-f393-e0a9-e50e24dcca9e}";
        private const string ION_Write_Characteristic = "{6e400002-b5a3-f393-e0a9-e50e24dcca9e}";
        private const string ION_Sub_Characteristic = "{6e400003-b5a3-f393-e0a9-e50e24dcca9e}";
        private const string ION_Sub_ReadyStateCharacteristic = "{6e400005-b5a3-f393-e0a9-e50e24dcca9e}";

        //Standard Battery Service
        private const string BatteryLevelCharacteristic = "{00002a19-0000-1000-8000-00805f9b34fb}";

        // SMP Service for om1 hand(Software Management Protocol)
        public const string SMPServiceUuid = "{8d53dc1d-1db7-4cd3-868b-8a527460aa84}";
        public const string SMPCharacteristicUuid = "{da2e7828-fbce-4e01-ae9e-261174997c48}";

        //error
        private const string ION_Sub_ErrorUpdates = "{6e400006-b5a3-f393-e0a9-e50e24dcca9e}";
        #endregion

        public ConnectionManager ConnectionManagerRef;

        /// <summary>
        /// Last text seen from BleApi.GetError. Update logs a native error only when this text
        /// changes.
        /// </summary>
        private string lastError;
        #region GODetection

        Dictionary<string, Dictionary<string, string>> devices = new Dictionary<string, Dictionary<string, string>>();

        // We can also look up the by name, from Mac address
        HashSet<ulong> deviceMacs = new HashSet<ulong>();
        /// <summary>
        /// Per-MAC name and connectable flag for the current device scan. Both are cleared with
        /// deviceMacs whenever a scan starts or stops.
        /// </summary>
        Dictionary<ulong, string> deviceName = new Dictionary<ulong, string>();
        Dictionary<ulong, bool> deviceIsConnectable = new Dictionary<ulong, bool>();

        /// <summary>
        /// Maps a characteristic's user description to its UUID, or maps the UUID to itself when
        /// the native side returns its placeholder description. A repeated name overwrites the
        /// earlier entry.
        /// </summary>
        Dictionary<string, string> characteristicNames = new Dictionary<string, string>();
        List<string> servicesFound = new List<string>();
        List<string> charctersticsFound = new List<string>();
        /// <summary>
        /// Deadline in Time.unscaledTime for the expected local disconnect callback. -1 means no
        /// callback is expected.
        /// </summary>
        private float _expectedLocalDisconnectCallbackUntil = -1.0f;

        /// <summary>
        /// Name of the running device scan. ReportActiveScanFailureIfPresent reads and clears it
        /// when the scan finishes, so a failure is reported only once.
        /// </summary>
        private string _activeScanOperation;
        private string _expectedLocalDisconnectDeviceId;

        /// <summary>
        /// Unregisters the static native callbacks and forgets the instance, so static state does
        /// not outlive a component across a runtime reset.
        /// </summary>
        internal static void ResetRuntimeState()
        {
            UnregisterNativeCallbacks();
            _instance = null;
        }

        /// <summary>
        /// Runs before Start. On an unsupported host it disables the native API, so Start and every
        /// later guarded call skip the DLL entirely.
        /// </summary>
        private void Awake()
        {
            if (WindowsBleRuntimeGuard.IsUnsupportedHost(out string reason))
            {
                DisableNativeApi(reason);
                return;
            }

            if (!string.IsNullOrWhiteSpace(WindowsBleRuntimeGuard.DetectionWarning))
            {
                Debug.LogWarning(WindowsBleRuntimeGuard.DetectionWarning);
            }
        }

        /// <summary>
        /// The dispatcher is initialised before callbacks are registered, because callbacks forward
        /// their work through it. _instance is set first for the same reason, so an early callback
        /// finds this component.
        /// </summary>
        private void Start()
        {
            if (!IsRuntimeAvailable(out _))
            {
                return;
            }

            Helper.MainThreadDispatcher.Init();
            _instance = this;
            _nativeShutdown = false;
            TryRegisterNativeCallbacks();
        }

        /// <summary>
        /// Re-registers callbacks after OnDisable removed them. The checks stop a non-current or
        /// shut-down component from registering. On the first enable, before Start, _instance is
        /// not yet this component, so Start performs the initial registration.
        /// </summary>
        private void OnEnable()
        {
            if (ReferenceEquals(_instance, this) && !_nativeShutdown && !_callbacksRegistered)
            {
                TryRegisterNativeCallbacks();
            }
        }

        /// <summary>
        /// Returns false when the runtime is already unavailable or when registration throws. In
        /// the second case the native API is disabled.
        /// </summary>
        private bool TryRegisterNativeCallbacks()
        {
            if (!IsRuntimeAvailable(out _))
            {
                return false;
            }

            try
            {
                _nativeApiTouched = true;
                RegisterNativeCallbacks();
                return true;
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable("callback registration", ex);
                return false;
            }
        }

        /// <summary>
        /// Unregistering first keeps a re-registration from leaving old delegates referenced by
        /// native code. Each delegate is stored in its static field before it is passed in, which
        /// keeps it alive.
        /// </summary>
        private static void RegisterNativeCallbacks()
        {
            if (_callbacksRegistered)
            {
                UnregisterNativeCallbacks();
            }

            _disconnectCallback = OnDeviceDisconnectStatic;
            BleApi.RegisterDeviceDisconnectCallback_Unity(_disconnectCallback);

            // Direct connect/disconnect can block native Windows operations. The windows bridge
            // utilizes expected local disconnect cleanup hooks instead of the connect callback to prevent self-disconnects.
            _connectCallback = null;
            BleApi.RegisterDeviceConnectedCallback_Unity(null);

            _dataChangedCallback = OnDataReceivedStatic;
            BleApi.RegisterDataChangedCallback_Unity(_dataChangedCallback);
            _callbacksRegistered = true;
        }

        /// <summary>
        /// The early return skips native calls when nothing was ever registered. The finally block
        /// clears the fields even if a native unregister throws, so a later registration starts
        /// fresh.
        /// </summary>
        private static void UnregisterNativeCallbacks()
        {
            if (!_callbacksRegistered && _disconnectCallback == null && _connectCallback == null && _dataChangedCallback == null)
            {
                return;
            }

            try
            {
                BleApi.RegisterDeviceDisconnectCallback_Unity(null);
                BleApi.RegisterDeviceConnectedCallback_Unity(null);
                BleApi.RegisterDataChangedCallback_Unity(null);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"WinBLE: Native callback unregister skipped: {ex.Message}");
            }
            finally
            {
                _callbacksRegistered = false;
                _disconnectCallback = null;
                _connectCallback = null;
                _dataChangedCallback = null;
            }
        }

        /// <summary>
        /// The MonoPInvokeCallback attribute lets AOT builds marshal these static methods as native
        /// callbacks. Each one forwards to the current instance and does nothing when _instance is
        /// null.
        /// </summary>
        [MonoPInvokeCallback(typeof(BleApi.DeviceDisconnectCallback))]
        private static void OnDeviceDisconnectStatic(string deviceID)
        {
            _instance?.OnDeviceDisconnect(deviceID);
        }

        [MonoPInvokeCallback(typeof(BleApi.DeviceConnectedCallback))]
        private static void OnDeviceConnectedStatic(string deviceID)
        {
            _instance?.OnDeviceConnected(deviceID);
        }

        [MonoPInvokeCallback(typeof(BleApi.DataChangedCallback_Unity))]
        private static void OnDataReceivedStatic(IntPtr dataPtr)
        {
            _instance?.OnDataReceived(dataPtr);
        }

        /// <summary>
        /// reason is null when the API is available. Otherwise it holds the message stored by
        /// DisableNativeApi.
        /// </summary>
        public bool IsRuntimeAvailable(out string reason)
        {
            reason = _nativeApiAvailable ? null : _nativeApiUnavailableReason;
            return _nativeApiAvailable;
        }

        /// <summary>
        /// Builds the warning from the stored reason plus the operation name. For example, reason
        /// "Windows BLE native API is unavailable." with operation "Windows BLE scan" gives
        /// "Windows BLE native API is unavailable. Windows BLE scan was not started."
        /// </summary>
        private bool EnsureRuntimeAvailable(string operationName, out string error)
        {
            if (IsRuntimeAvailable(out string reason))
            {
                error = null;
                return true;
            }

            error = string.IsNullOrWhiteSpace(operationName)
                ? reason
                : $"{reason} {operationName} was not started.";
            Debug.LogWarning(error);
            return false;
        }

        private void MarkNativeApiUnavailable(string operationName, Exception ex)
        {
            DisableNativeApi($"Windows BLE native DLL {operationName} failed: {ex.Message}");
        }

        /// <summary>
        /// An empty reason falls back to a generic message, so IsRuntimeAvailable always has a
        /// reason to report.
        /// </summary>
        private void DisableNativeApi(string reason)
        {
            _nativeApiAvailable = false;
            _nativeApiUnavailableReason = string.IsNullOrWhiteSpace(reason)
                ? "Windows BLE native API is unavailable."
                : reason;
            Debug.LogWarning(_nativeApiUnavailableReason);
        }

        /// <summary>
        /// There are three failure outcomes, each returning false: the runtime is unavailable
        /// (error is the warning from EnsureRuntimeAvailable), the operation throws (the native API
        /// is disabled), or checkNativeError is set and GetError reports a message. Otherwise error
        /// is null and the method returns true. Callers that pass false for checkNativeError only
        /// learn about exceptions.
        /// </summary>
        private bool TryRunNativeOperation(string operationName, Action operation, bool checkNativeError, out string error)
        {
            if (!EnsureRuntimeAvailable(operationName, out error))
            {
                return false;
            }

            try
            {
                _nativeApiTouched = true;
                operation();
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable(operationName, ex);
                error = _nativeApiUnavailableReason;
                return false;
            }

            if (checkNativeError && !TryReadNativeStatus(out error))
            {
                Debug.LogWarning($"Windows BLE native {operationName} failed: {error}");
                return false;
            }

            error = null;
            return true;
        }

        /// <summary>
        /// An empty message or "Ok" counts as success, and any other text is returned as the error.
        /// A throwing GetError disables the native API.
        /// </summary>
        private bool TryReadNativeStatus(out string error)
        {
            error = null;
            try
            {
                _nativeApiTouched = true;
                BleApi.GetError(out BleApi.ErrorMessage errorMessage);
                if (string.IsNullOrEmpty(errorMessage.msg) || errorMessage.msg == "Ok")
                {
                    return true;
                }

                error = errorMessage.msg;
                return false;
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable("error read", ex);
                error = _nativeApiUnavailableReason;
                return false;
            }
        }

        /// <summary>
        /// The return value says whether the query could be made at all, while succeeded carries
        /// the native result. When the scan failed, error holds the native error text if there is
        /// any, otherwise a generic message, and the method still returns true.
        /// </summary>
        private bool TryGetLastServiceScanResult(out bool succeeded, out string error)
        {
            succeeded = false;
            if (!EnsureRuntimeAvailable("Windows BLE service scan result", out error))
            {
                return false;
            }

            try
            {
                _nativeApiTouched = true;
                succeeded = BleApi.WasLastServiceScanSuccessful();
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable("service scan result", ex);
                error = _nativeApiUnavailableReason;
                return false;
            }

            if (succeeded)
            {
                error = null;
                return true;
            }

            if (!TryReadNativeStatus(out error) && !string.IsNullOrWhiteSpace(error))
            {
                return true;
            }

            error = "Native service discovery completed without a successful result.";
            return true;
        }

        /// <summary>
        /// Returns the native SendData result. A false result from native code is passed back
        /// without logging, while an exception disables the native API.
        /// </summary>
        private bool TrySendNativeData(string operationName, in BleApi.BLEData data)
        {
            if (!EnsureRuntimeAvailable(operationName, out string error))
            {
                return false;
            }

            try
            {
                _nativeApiTouched = true;
                return BleApi.SendData(data);
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable(operationName, ex);
                return false;
            }
        }

        /// <summary>
        /// Copies the payload into a new buffer of NativePayloadCapacity bytes and records the real
        /// length in size. For example, a 20-byte payload gives a 512-byte buf whose first 20 bytes
        /// are data, with size 20. A 600-byte payload is rejected. The device always comes from
        /// selectedDeviceId.
        /// </summary>
        private bool TryCreateNativeData(byte[] payload, string serviceUuid, string characteristicUuid, out BleApi.BLEData data)
        {
            data = default;
            if (payload == null || payload.Length == 0)
            {
                Debug.LogWarning("Windows BLE send was skipped because the payload is empty.");
                return false;
            }

            if (payload.Length > NativePayloadCapacity)
            {
                Debug.LogError($"Windows BLE send was rejected because the {payload.Length}-byte payload exceeds the {NativePayloadCapacity}-byte native buffer.");
                return false;
            }

            if (string.IsNullOrWhiteSpace(selectedDeviceId) ||
                string.IsNullOrWhiteSpace(serviceUuid) ||
                string.IsNullOrWhiteSpace(characteristicUuid))
            {
                Debug.LogWarning("Windows BLE send was skipped because its device, service, or characteristic identifier is missing.");
                return false;
            }

            data.buf = new byte[NativePayloadCapacity];
            Buffer.BlockCopy(payload, 0, data.buf, 0, payload.Length);
            // The cast cannot overflow, because the length was already checked to be at most 512.
            data.size = (short)payload.Length;
            data.deviceId = selectedDeviceId;
            data.serviceUuid = serviceUuid;
            data.characteristicUuid = characteristicUuid;
            return true;
        }

        /// <summary>
        /// Runs from the native callback, but every decision is deferred to the main thread so it
        /// sees the state left by Disconnect and the current selectedDeviceId. A callback expected
        /// from a local Disconnect is swallowed first. Next, callbacks for a different active
        /// device are ignored. Only then is the device cleaned up and ConnectionManagerRef told.
        /// With no selected device the stale check cannot match, so the callback is handled as
        /// unexpected.
        /// </summary>
        private void OnDeviceDisconnect(string deviceID)
        {
            if (ConnectionManagerRef != null)
            {
                Helper.MainThreadDispatcher.ExecuteOnMainThread(() =>
                {
                    if (TryConsumeExpectedLocalDisconnectCallback(deviceID))
                    {
                        Debug.Log($"WinBLE: Ignored native disconnect callback already handled by the local disconnect path. deviceId='{deviceID}'.");
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(selectedDeviceId) &&
                        !string.IsNullOrWhiteSpace(deviceID) &&
                        !string.Equals(selectedDeviceId, deviceID, StringComparison.OrdinalIgnoreCase))
                    {
                        Debug.Log($"WinBLE: Ignored stale disconnect callback for a non-active device. callbackDeviceId='{deviceID}', activeDeviceId='{selectedDeviceId}'.");
                        return;
                    }

                    CleanupUnexpectedDisconnect(deviceID);
                    ConnectionManagerRef.QueueDisconnectReason("WinBleDeviceDisconnectCallback");
                    ConnectionManagerRef.Disconnected();
                });
            }
        }

        /// <summary>
        /// Prefers the callback's device id and falls back to selectedDeviceId. A failed native
        /// cleanup does not stop the selection and pending work from being cleared.
        /// </summary>
        private void CleanupUnexpectedDisconnect(string deviceId)
        {
            string cleanupDeviceId = !string.IsNullOrWhiteSpace(deviceId) ? deviceId : selectedDeviceId;
            if (!string.IsNullOrWhiteSpace(cleanupDeviceId))
            {
                TryRunNativeOperation("Windows BLE unexpected-disconnect cleanup", () => BleApi.CleanUpDevice(cleanupDeviceId), false, out _);
            }

            ClearPendingBleWork(clearSelectedDevice: true);
        }

        /// <summary>
        /// Example: Disconnect at unscaled time 100 sets the deadline to 110. A callback for that
        /// id at 103 is consumed and clears the expectation. One at 112 finds it expired, clears it
        /// and returns false. A callback for another id inside the window returns false but leaves
        /// the expectation in place.
        /// </summary>
        private bool TryConsumeExpectedLocalDisconnectCallback(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(_expectedLocalDisconnectDeviceId) ||
                Time.unscaledTime > _expectedLocalDisconnectCallbackUntil)
            {
                ClearExpectedLocalDisconnectCallback();
                return false;
            }

            if (!string.Equals(_expectedLocalDisconnectDeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            ClearExpectedLocalDisconnectCallback();
            return true;
        }

        private void ClearExpectedLocalDisconnectCallback()
        {
            _expectedLocalDisconnectDeviceId = null;
            _expectedLocalDisconnectCallbackUntil = -1.0f;
        }

        private void OnDeviceConnected(string deviceID)
        {
            if (ConnectionManagerRef != null)
            {
                Helper.MainThreadDispatcher.ExecuteOnMainThread(() =>
                {
                    return;
                });
            }
        }

        /// <summary>
        /// Copies the native struct and payload before dispatching, so the main-thread lambda holds
        /// only managed data. Results with no buffer, or a size of zero or less, are dropped.
        /// validLength clamps size to the managed buffer: size 700 with a 512-byte buffer copies
        /// 512 bytes and logs a warning. Null device and characteristic strings become empty.
        /// </summary>
        private void OnDataReceived(IntPtr dataPtr)
        {
            if (dataPtr != IntPtr.Zero)
            {
                var data = Marshal.PtrToStructure<BleApi.BLEData>(dataPtr);

                if (data.buf == null || data.size <= 0)
                {
                    Debug.LogWarning($"WinBLE: data.buf is null or size={data.size}. Skipping.");
                    return;
                }

                int availableBytes = data.buf?.Length ?? 0;
                int validLength = Math.Max(0, Math.Min((int)data.size, availableBytes));
                if (data.size < 0 || data.size > availableBytes)
                {
                    Debug.LogWarning($"WinBLE: received invalid size={data.size} for the {availableBytes}-byte managed buffer; truncating.");
                }

                byte[] validData = new byte[validLength];
                Array.Copy(data.buf, 0, validData, 0, validLength);

                string notificationDeviceId = data.deviceId ?? string.Empty;
                string notificationCharacteristicUuid = data.characteristicUuid ?? string.Empty;
                byte[] notificationPayload = (byte[])validData.Clone();
                Helper.MainThreadDispatcher.ExecuteOnMainThread(() =>
                {
                    DispatchDataReceived(notificationDeviceId, notificationCharacteristicUuid, notificationPayload);
                });
                return;
            }
        }

        /// <summary>
        /// Drops notifications while not connected, and drops those whose device id is set and
        /// differs from selectedDeviceId. An empty device id is accepted. Every accepted
        /// notification is first raised raw, then routed by characteristic. The first matching
        /// check wins, in the order listed, and all checks except the battery one use
        /// case-sensitive substring matching.
        /// </summary>
        private void DispatchDataReceived(string notificationDeviceId, string notificationCharacteristicUuid, byte[] validData)
        {
            if (ConnectionManagerRef == null || !ConnectionManagerRef.isConnected)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(notificationDeviceId) &&
                !string.Equals(notificationDeviceId, selectedDeviceId, StringComparison.OrdinalIgnoreCase))
            {
                Debug.Log($"WinBLE: Ignored stale notification for a non-active device. callbackDeviceId='{notificationDeviceId}', activeDeviceId='{selectedDeviceId}', characteristic='{notificationCharacteristicUuid}'.");
                return;
            }

            ConnectionManagerRef?.RaiseRawCharacteristicNotification(notificationCharacteristicUuid, validData);

            bool isSubscribedCharacteristic = notificationCharacteristicUuid.Contains(ION_Sub_Characteristic);
            bool isReadyStateCharacteristic = notificationCharacteristicUuid.Contains(ION_Sub_ReadyStateCharacteristic);
            bool isSMPCharacteristic = notificationCharacteristicUuid.Contains(SMPCharacteristicUuid);
            bool isErrorUpdateCharacteristic = notificationCharacteristicUuid.Contains(ION_Sub_ErrorUpdates);
            bool isBatteryLevelCharacteristic = IsBatteryLevelCharacteristic(notificationCharacteristicUuid);

            if (isSubscribedCharacteristic)
            {
                // Payloads from ION_Sub_Characteristic go to the SELDEREX message parser.
                SELDEREX.API.SELDEREXMessage.ReceiveMessage(validData);
            }
            else if (isReadyStateCharacteristic)
            {
                ConnectionManagerRef?.OnDeviceReadyStateNotify(validData.ToList());
                Debug.Log($"WinBLE: Ready State Received value={(validData.Length > 0 ? validData[0] : (byte)255)}");
            }
            else if (isSMPCharacteristic)
            {
                ConnectionManagerRef?.RaiseFirmwareUpdateResponse(validData);
                Debug.Log("WinBLE: Firmware Update Received");
            }
            else if (isErrorUpdateCharacteristic)
            {
                ConnectionManagerRef?.RaiseErrorUpdateResponse(validData);
                Debug.Log("WinBLE: Error Update Received");
            }
            else if (isBatteryLevelCharacteristic)
            {
                ConnectionManagerRef?.OnBatteryLevelNotify(validData);
                Debug.Log($"WinBLE: Battery Level Received value={(validData.Length > 0 ? validData[0] : (byte)255)}");
            }
            else
            {
                Debug.Log($"WinBLE: Received data from unknown characteristic: {notificationCharacteristicUuid}");
            }
        }

        /// <summary>
        /// Matches case-insensitively on either the full battery-level UUID or the short form
        /// "2a19" anywhere in the string, so upper- and lower-case forms of the full UUID both
        /// match. Null or blank input returns false.
        /// </summary>
        private static bool IsBatteryLevelCharacteristic(string characteristicUuid)
        {
            return !string.IsNullOrWhiteSpace(characteristicUuid) &&
                (characteristicUuid.IndexOf(BatteryLevelCharacteristic, StringComparison.OrdinalIgnoreCase) >= 0 ||
                 characteristicUuid.IndexOf("2a19", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Polls the native queues each frame in a fixed order: device results, then services, then
        /// characteristics, then the native error string. Any exception disables the native API,
        /// and later frames return at the first check.
        /// </summary>
        void Update()
        {
            if (!IsRuntimeAvailable(out _))
            {
                return;
            }

            try
            {
                BleApi.ScanStatus status;

                if (isScanningDevices)
                {
                    // Bounded frame drain: stop polling the moment scanning flips false so Update()
                    // doesn't churn idle native polls after the final status arrives. Cap per-frame
                    // work so a runaway native queue cannot stall the Unity frame.
                    int processedThisFrame = 0;
                    // The loop stops on FINISHED, on any other non-AVAILABLE status, or after 64
                    // results. Anything left stays queued for the next frame.
                    while (isScanningDevices && processedThisFrame < MaxDeviceUpdatesPerFrame)
                    {
                        BleApi.DeviceUpdate res = new BleApi.DeviceUpdate();
                        status = BleApi.PollDevice(ref res, false);
                        if (status == BleApi.ScanStatus.AVAILABLE)
                        {
                            // Every AVAILABLE result counts toward the cap, including repeats. A
                            // MAC keeps being processed until it has a non-empty name, and after
                            // that its results are skipped. Since the caches are cleared when a
                            // scan starts, each supported device is reported at most once per
                            // scan.
                            processedThisFrame++;
                            // For devices that haven't been discovered & named yet
                            if (!deviceMacs.Contains(res.mac) || !(deviceName[res.mac] != ""))
                            {
                                // Mac address
                                if (deviceMacs.Add(res.mac))
                                {
                                    // Placeholders for a newly seen MAC, overwritten just below
                                    // from the result.
                                    deviceName[res.mac] = "";
                                    deviceIsConnectable[res.mac] = false;
                                }
                                // Name
                                deviceName[res.mac] = res.name;
                                // Connectable
                                deviceIsConnectable[res.mac] = res.isConnectable;

                                // Only named devices accepted by
                                // ConnectionManager.IsSupportedBleDeviceName are reported,
                                // together with the result's RSSI.
                                if (deviceName[res.mac] != "" && ConnectionManager.IsSupportedBleDeviceName(deviceName[res.mac]))
                                {

                                    WindowsBleDevice device = new WindowsBleDevice
                                    {
                                        deviceId = res.deviceID,
                                        macAddress = res.mac,
                                        deviceName = deviceName[res.mac],
                                    };

                                    Debug.Log($"WinBLE: Supported BLE device found name='{device.deviceName}' " +
                                        $"mac={res.mac:X12} rssi={res.rssi}.");

                                    ConnectionManagerRef?.OnAdvertisementReceived(device.deviceName, device.deviceId, device, res.rssi);
                                }
                            }
                        }
                        else if (status == BleApi.ScanStatus.FINISHED)
                        {
                            // Clearing the flag also ends the while loop. Failure reporting
                            // follows, so a scan that ended because of a native error surfaces
                            // through OnBLEInitError.
                            isScanningDevices = false;
                            Debug.Log("WinBLE: Finished scanning devices");
                            ReportActiveScanFailureIfPresent();
                            break;
                        }
                        else
                        {
                            // PollDevice returned a non-AVAILABLE, non-FINISHED status without
                            // throwing. Avoid spinning in native calls until the next Update cycle.
                            break;
                        }
                    }
                }

                // Unlike the device loop, this loop drains every AVAILABLE service in one frame.
                if (isScanningServices)
                {
                    BleApi.Service res = new BleApi.Service();
                    do
                    {
                        status = BleApi.PollService(out res, false);
                        if (status == BleApi.ScanStatus.AVAILABLE)
                        {
                            servicesFound.Add(res.uuid);
                            // Exact, case-sensitive comparison with ION_Service.
                            if (res.uuid == ION_Service)
                            {
                                selectedServiceId = res.uuid;
                            }
                        }
                        else if (status == BleApi.ScanStatus.FINISHED)
                        {
                            isScanningServices = false;
                            Debug.Log("WinBLE: Finished scanning services");

                            // InitConnected is called only when all four conditions hold: the
                            // result query worked, native code reports success, ION_Service was
                            // found and selected, and the connection manager is still connecting
                            // to selectedDeviceId. This stops a late completion from an earlier
                            // attempt from completing the current one.
                            bool operationSucceeded = TryGetLastServiceScanResult(out bool serviceScanSucceeded, out string serviceScanError);
                            bool quariraServiceFound = servicesFound.Contains(ION_Service) &&
                                                     string.Equals(selectedServiceId, ION_Service, StringComparison.OrdinalIgnoreCase);
                            bool activeConnectAttempt = ConnectionManagerRef != null &&
                                                        ConnectionManagerRef.IsConnectingInProgress() &&
                                                        string.Equals(ConnectionManagerRef.GetConnectingDeviceId(), selectedDeviceId, StringComparison.OrdinalIgnoreCase);
                            if (operationSucceeded && serviceScanSucceeded && quariraServiceFound && activeConnectAttempt)
                            {
                                ConnectionManagerRef.InitConnected();
                            }
                            else
                            {
                                // The first failed condition supplies the reason, checked in this
                                // order: wrong attempt, query failure, native failure, missing
                                // service.
                                string failureReason = !activeConnectAttempt
                                    ? "service scan completion did not belong to the active connect attempt"
                                    : !operationSucceeded
                                    ? serviceScanError
                                    : !serviceScanSucceeded
                                    ? serviceScanError
                                    : "required Quarira service was not found in the current scan";
                                Debug.LogWarning($"WinBLE: Rejecting service discovery completion; {failureReason}. deviceId='{selectedDeviceId}'.");
                            }
                        }
                    } while (status == BleApi.ScanStatus.AVAILABLE);
                }

                // Like the service loop, this drains all results in one frame. FINISHED only
                // clears the flag and triggers no connection step.
                if (isScanningCharacteristics)
                {
                    BleApi.Characteristic res = new BleApi.Characteristic();
                    do
                    {
                        status = BleApi.PollCharacteristic(out res, false);
                        if (status == BleApi.ScanStatus.AVAILABLE)
                        {
                            // Falls back to the UUID as the name when the native side returns its
                            // placeholder description.
                            string characteristicName = res.userDescription != "no description available" ? res.userDescription : res.uuid;
                            characteristicNames[characteristicName] = res.uuid;
                            charctersticsFound.Add(res.uuid);

                            // Exact, case-sensitive match selects ION_Sub_Characteristic when it
                            // is seen.
                            if (res.uuid == ION_Sub_Characteristic)
                            {
                                selectedCharacteristicId = res.uuid;
                            }
                        }
                        else if (status == BleApi.ScanStatus.FINISHED)
                        {
                            isScanningCharacteristics = false;
                            Debug.Log("WinBLE: Finished scanning characteristics");
                        }
                    } while (status == BleApi.ScanStatus.AVAILABLE);
                }

                // Logs native error text only when it differs from lastError, so a persistent
                // error is logged once. An empty message updates lastError silently.
                BleApi.ErrorMessage errorMessage = new BleApi.ErrorMessage();
                BleApi.GetError(out errorMessage);
                if (lastError != errorMessage.msg)
                {
                    lastError = errorMessage.msg;
                    if (!string.IsNullOrEmpty(errorMessage.msg))
                    {
                        Debug.Log("WinBLE (GetError): " + errorMessage.msg);
                    }
                }
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable("poll/update", ex);
            }
        }

        /// <summary>
        /// Reads and clears _activeScanOperation first, so a failure is reported at most once per
        /// scan. Returns silently when the native status is empty or "Ok". Otherwise it stores the
        /// error in lastError, which keeps Update from logging the same text again. It then invokes
        /// OnBLEInitError with a message such as "Windows BLE scan failed: " followed by the native
        /// text.
        /// </summary>
        private void ReportActiveScanFailureIfPresent()
        {
            if (string.IsNullOrWhiteSpace(_activeScanOperation))
            {
                return;
            }

            string operationName = _activeScanOperation;
            _activeScanOperation = null;

            if (TryReadNativeStatus(out string error))
            {
                return;
            }

            lastError = error;
            string message = $"{operationName} failed: {error}";
            Debug.LogWarning(message);
            ConnectionManagerRef?.OnBLEInitError.Invoke(message);
        }

        void OnApplicationQuit()
        {
            ShutdownNativeBle();
        }

        /// <summary>
        /// Unregisters callbacks, unsubscribes and stops the device scan, but keeps
        /// selectedDeviceId so a re-enabled component still knows its device. Skipped entirely
        /// after shutdown.
        /// </summary>
        private void OnDisable()
        {
            if (_nativeShutdown)
            {
                return;
            }

            UnregisterNativeCallbacks();
            TryUnsubscribeAllCharacteristics();
            TryStopNativeDeviceScan("lifecycle disable");
            ClearPendingBleWork(clearSelectedDevice: false);
        }

        void OnDestroy()
        {
            ShutdownNativeBle();
        }

        /// <summary>
        /// Runs once per component. It clears _instance only if it points at this component, so
        /// another component's shutdown cannot detach the active one. Callbacks are unregistered
        /// before native cleanup, BleApi.Quit runs only when the DLL was touched, and all local
        /// scan and selection state is cleared at the end.
        /// </summary>
        private void ShutdownNativeBle()
        {
            if (_nativeShutdown)
            {
                return;
            }

            _nativeShutdown = true;
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }

            UnregisterNativeCallbacks();
            TryUnsubscribeAllCharacteristics();
            TryStopNativeDeviceScan("native shutdown");
            if (_nativeApiTouched)
            {
                try
                {
                    BleApi.Quit();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"WinBLE: Native quit skipped: {ex.Message}");
                }
                finally
                {
                    _nativeApiTouched = false;
                }
            }

            isScanningDevices = false;
            _activeScanOperation = null;
            ClearDeviceScanCaches();
            ClearPendingBleWork(clearSelectedDevice: true);
        }
        #endregion
        #region BLE Controls

        // Runs the starting code for the chosen mode
        public void StartStopPairedDeviceScan()
        {
            StartStopPairedDeviceScan(out _);
        }

        /// <summary>
        /// Chooses by isScanningDevices: starts a paired-device scan when idle, otherwise stops
        /// whichever device scan is running.
        /// </summary>
        public bool StartStopPairedDeviceScan(out string error)
        {
            if (!isScanningDevices)
            {
                return StartPairedDeviceScan(out error);
            }
            else
            {
                return StopDeviceScan(out error);
            }
        }

        /// <summary>
        /// Calling while already scanning succeeds without doing anything. Caches are cleared
        /// before the native start, so the new scan reports each device again. isScanningDevices is
        /// set only after the native start and its error check succeed.
        /// </summary>
        public bool StartPairedDeviceScan(out string error)
        {
            if (isScanningDevices)
            {
                error = null;
                return true;
            }

            ClearDeviceScanCaches();
            if (!TryRunNativeOperation("Windows paired-device BLE scan", BleApi.StartPairedDeviceScan, checkNativeError: true, out error))
            {
                return false;
            }

            _activeScanOperation = "Windows paired-device BLE scan";
            isScanningDevices = true;
            Debug.Log("WinBLE: scanning for paired devices");
            return true;
        }


        // Runs the starting code for the chosen mode
        public void StartStopDeviceScan()
        {
            StartStopDeviceScan(out _);
        }

        public bool StartStopDeviceScan(out string error)
        {
            if (!isScanningDevices)
            {
                return StartDeviceScan(out error);
            }
            else
            {
                return StopDeviceScan(out error);
            }
        }

        // Runs the starting code for the chosen mode
        public void StartDeviceScan()
        {
            StartDeviceScan(out _);
        }

        /// <summary>
        /// Same flow as StartPairedDeviceScan, but as an advertisement scan filtered by a service
        /// UUID given without the braces used in ION_Service.
        /// </summary>
        public bool StartDeviceScan(out string error)
        {
            if (isScanningDevices)
            {
                error = null;
                return true;
            }

            ClearDeviceScanCaches();
            string[] requiredServices = { "6e400001-b5a3-f393-e0a9-e50e24dcca9e" };
            if (!TryRunNativeOperation("Windows BLE scan", () => BleApi.StartDeviceScan(requiredServices, BleApi.ScanMode.None), checkNativeError: true, out error))
            {
                return false;
            }

            _activeScanOperation = "Windows BLE scan";
            isScanningDevices = true;
            Debug.Log("WinBLE: scanning devices");
            return true;
        }

        public void StopDeviceScan()
        {
            StopDeviceScan(out _);
        }

        /// <summary>
        /// When no scan is running it still clears the scan name and caches, and returns true.
        /// Otherwise local state is reset even if the native stop throws, and the return value
        /// reflects only the native call.
        /// </summary>
        public bool StopDeviceScan(out string error)
        {
            if (!isScanningDevices)
            {
                error = null;
                _activeScanOperation = null;
                ClearDeviceScanCaches();
                return true;
            }

            bool native_success = TryRunNativeOperation("Windows BLE scan stop", BleApi.StopDeviceScan, checkNativeError: false, out error);
            isScanningDevices = false;
            _activeScanOperation = null;
            ClearDeviceScanCaches();
            if (native_success)
            {
                Debug.Log("WinBLE: scanning devices stopped");
            }

            return native_success;
        }

        // Scanning Services
        public void StartServiceScan()
        {
            // Requires selectedDeviceId. Found services and both selected ids are reset before the
            // native call, so results from an earlier scan cannot satisfy the completion check in
            // Update. Only a native exception keeps the flag from being set; native error text
            // surfaces later through Update.
            if (!isScanningServices)
            {
                servicesFound.Clear();
                selectedServiceId = null;
                selectedCharacteristicId = null;

                if (!TryRunNativeOperation("Windows BLE service scan", () => BleApi.ScanServices(selectedDeviceId), checkNativeError: false, out _))
                {
                    return;
                }

                isScanningServices = true;
            }
        }

        // Scanning Characteristics
        public void StartCharacteristicScan()
        {
            // Uses the selectedServiceId left by the service scan. A repeated call while a scan is
            // running does nothing.
            if (!isScanningCharacteristics)
            {
                charctersticsFound.Clear();

                if (!TryRunNativeOperation("Windows BLE characteristic scan", () => BleApi.ScanCharacteristics(selectedDeviceId, selectedServiceId), checkNativeError: false, out _))
                {
                    return;
                }

                isScanningCharacteristics = true;
            }
        }

        // Subscribe
        public void Subscribe(string characteristic = "{6e400003-b5a3-f393-e0a9-e50e24dcca9e}")
        {
            // This overload always targets ION_Service. isSubscribed becomes true unless the
            // runtime is unavailable or the native call threw.
            if (!TryRunNativeOperation("Windows BLE subscribe", () => BleApi.SubscribeCharacteristic(selectedDeviceId, ION_Service, characteristic), checkNativeError: false, out _))
            {
                return;
            }

            isSubscribed = true;
        }

        public void Subscribe(string service, string characteristic = "{6e400003-b5a3-f393-e0a9-e50e24dcca9e}")
        {
            // Same as the overload above, but with an explicit service UUID.
            if (!TryRunNativeOperation("Windows BLE subscribe", () => BleApi.SubscribeCharacteristic(selectedDeviceId, service, characteristic), checkNativeError: false, out _))
            {
                return;
            }

            isSubscribed = true;
        }

        // Must Subscribe before write
        public void Write()
        {
            // Sends this fixed payload to ION_Write_Characteristic through the same checks as
            // SendData.
            byte[] payload =
            {
                0xE3, 0x14, 0x38, // Insert Mode Command
                0x00, // Onset header
                0x04, 0x62, 0x55, 0x55, 0x49, 0x44, // Finger 1, payload? analog signal value, force level
                0x31, 0x0A, // Finger 1,  checksum, event counter
                0x04, 0x00, // Blank because finger not selected
                0x55, 0x55, 0x49, 0x44, 0x32, // Finger 2
                0x0A, // Checksum
                0x04, 0x00, // Blank
                0x55, 0x55, 0x49, 0x44, 0x33, // Finger 3
                0x0A, // Checksum
                0x04, 0x00, // Blank
                0x55, 0x55, 0x49, 0x44, 0x34, // Finger 4
                0x0A, // Checksum
                0x04, 0x00, // Blank
                0x55, 0x55, 0x49, 0x44, 0x35, // Finger 5
                0x0A, // Checksum
                0x04, 0x00, // Blank
                0x55, 0x55, 0x49, 0x44, 0x36, // Finger 6
                0x0A, // Checksum
                0x04, 0x00, // Blank
                0x55, 0x55, 0x49, 0x44, 0x37, // Finger 7
                0x0A  // Checksum
            };

            if (!TryCreateNativeData(payload, ION_Service, ION_Write_Characteristic, out BleApi.BLEData data))
            {
                return;
            }

            TrySendNativeData("Windows BLE write", data);
        }

        // Must Subscribe before write
        public void SendData(byte[] payload)
        {
            // Uses ION_Service, ION_Write_Characteristic and selectedDeviceId. Failures are only
            // logged, since the method returns nothing.
            if (!TryCreateNativeData(payload, ION_Service, ION_Write_Characteristic, out BleApi.BLEData data))
            {
                return;
            }

            TrySendNativeData("Windows BLE send", data);
        }

        // Must Subscribe before write
        public void SendData(byte[] payload, string serviceUuid, string characteristicUuid)
        {
            if (!TryCreateNativeData(payload, serviceUuid, characteristicUuid, out BleApi.BLEData data))
            {
                return;
            }

            TrySendNativeData("Windows BLE send", data);
        }

        /// <summary>
        /// Returns 0 when the runtime is unavailable or no device is selected, and falls back to
        /// ION_Service and ION_Write_Characteristic for empty arguments. The native answer is
        /// capped at NativePayloadCapacity: 244 gives 244, 600 gives 512, and 0 or a negative value
        /// gives 0.
        /// </summary>
        public int GetMaxWritePayloadBytes(string serviceUuid = null, string characteristicUuid = null)
        {
            if (!IsRuntimeAvailable(out _) ||
                string.IsNullOrWhiteSpace(selectedDeviceId))
            {
                return 0;
            }

            string service = string.IsNullOrWhiteSpace(serviceUuid) ? ION_Service : serviceUuid;
            string characteristic = string.IsNullOrWhiteSpace(characteristicUuid) ? ION_Write_Characteristic : characteristicUuid;
            try
            {
                _nativeApiTouched = true;
                int maxBytes = BleApi.GetMaxWritePayloadBytes(selectedDeviceId, service, characteristic);
                return maxBytes > 0 ? Math.Min(maxBytes, NativePayloadCapacity) : 0;
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable("payload-size query", ex);
                return 0;
            }
        }

        /// <summary>
        /// Unsubscribes, then records the device and a deadline before the native disconnect, so
        /// the resulting native callback is recognised as local. If the native call fails, the
        /// expectation is dropped. The selection and pending work are cleared in every case, even
        /// when no device was selected.
        /// </summary>
        public void Disconnect()
        {
            TryUnsubscribeAllCharacteristics();
            if (!string.IsNullOrWhiteSpace(selectedDeviceId))
            {
                string disconnectingDeviceId = selectedDeviceId;
                _expectedLocalDisconnectDeviceId = disconnectingDeviceId;
                _expectedLocalDisconnectCallbackUntil = Time.unscaledTime + ExpectedLocalDisconnectCallbackLifetimeSeconds;
                if (!TryRunNativeOperation("Windows BLE disconnect", () => BleApi.Disconnect(disconnectingDeviceId), checkNativeError: false, out _))
                {
                    ClearExpectedLocalDisconnectCallback();
                }
            }
            ClearPendingBleWork(clearSelectedDevice: true);
        }

        /// <summary>
        /// Converts the BLE device's MAC Address into a String of the form XX:XX:XX:XX:XX:XX
        /// </summary>
        public string MacToString(UInt64 number)
        {
            // On a little-endian host, GetBytes puts the low byte first. Reversing puts the most
            // significant byte first, and Substring(6) drops the two leading "00:" groups of the
            // 64-bit value. Example: 0x0000AABBCCDDEEFF gives "aa:bb:cc:dd:ee:ff".
            return string.Join(":", BitConverter.GetBytes(number).Reverse().Select(b => b.ToString("x2"))).Substring(6);
        }

        /// <summary>
        /// Invokes BleApi to check if Device's OS/Drivers support BLE Functions
        /// </summary>
        /// <returns>If BLE is Supported on the current Platform/Device</returns>
        public bool IsBLESupported()
        {
            // Returns false instead of throwing when the native API is unavailable. An exception
            // here disables the native API.
            if (!IsRuntimeAvailable(out _))
            {
                return false;
            }

            try
            {
                _nativeApiTouched = true;
                return BleApi.IsBLESupported();
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable("support check", ex);
                return false;
            }
        }

        /// <summary>
        /// Invokes BleApi to check if Device's Bluetooth Radio is ON, required for BLE Functions
        /// </summary>
        /// <returns></returns>
        public bool IsBLEEnabled()
        {
            if (!IsRuntimeAvailable(out _))
            {
                return false;
            }

            try
            {
                _nativeApiTouched = true;
                return BleApi.IsBluetoothEnabled();
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable("enabled check", ex);
                return false;
            }
        }

        /// <summary>
        /// Invokes BleApi to retrieve a device's name
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        /// <returns></returns>
        public string GetDeviceName(string deviceId)
        {
            // Reads into a 256-character buffer. Returns "Unknown Device" when the runtime is
            // unavailable, when the native lookup reports false, or when it throws.
            if (!IsRuntimeAvailable(out _))
            {
                return "Unknown Device";
            }

            var buffer = new StringBuilder(256);
            try
            {
                _nativeApiTouched = true;
                return BleApi.GetDeviceName(deviceId, buffer, buffer.Capacity) ? buffer.ToString() : "Unknown Device";
            }
            catch (Exception ex)
            {
                MarkNativeApiUnavailable("device-name lookup", ex);
                return "Unknown Device";
            }
        }

        public void StopScan()
        {
            StopDeviceScan();
        }

        /// <summary>
        /// With disconnectSelectedDevice, Disconnect performs the unsubscribe and clearing.
        /// Otherwise subscriptions are dropped and the selection forgotten without a native
        /// disconnect, so no expected disconnect is recorded.
        /// </summary>
        public void CancelPendingOperations(bool disconnectSelectedDevice)
        {
            StopDeviceScan();
            if (disconnectSelectedDevice)
            {
                Disconnect();
                return;
            }
            TryUnsubscribeAllCharacteristics();
            ClearPendingBleWork(clearSelectedDevice: true);
        }

        /// <summary>
        /// Skips the native call when the DLL was never touched. Unlike the guarded helpers, an
        /// exception here is only logged and does not disable the native API.
        /// </summary>
        private void TryUnsubscribeAllCharacteristics()
        {
            if (!_nativeApiTouched)
            {
                return;
            }

            try
            {
                BleApi.UnsubscribeAllCharacteristics();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"WinBLE: Native unsubscribe skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Clears the scan flag and scan name whether the native stop was skipped, ran or threw.
        /// </summary>
        private void TryStopNativeDeviceScan(string reason)
        {
            if (!_nativeApiTouched)
            {
                isScanningDevices = false;
                _activeScanOperation = null;
                return;
            }

            try
            {
                BleApi.StopDeviceScan();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"WinBLE: Native scan stop skipped during {reason}: {ex.Message}");
            }
            finally
            {
                isScanningDevices = false;
                _activeScanOperation = null;
            }
        }

        private void ClearDeviceScanCaches()
        {
            deviceMacs.Clear();
            deviceName.Clear();
            devices.Clear();
            deviceIsConnectable.Clear();
        }

        /// <summary>
        /// Resets service and characteristic scan state and the subscription flag. With
        /// clearSelectedDevice the device id and name are cleared too, which makes later sends skip
        /// until a device is assigned again.
        /// </summary>
        private void ClearPendingBleWork(bool clearSelectedDevice)
        {
            isScanningServices = false;
            isScanningCharacteristics = false;
            isSubscribed = false;
            servicesFound.Clear();
            charctersticsFound.Clear();
            selectedServiceId = null;
            selectedCharacteristicId = null;
            if (clearSelectedDevice)
            {
                selectedDeviceId = null;
                ConnectedDevicesName = null;
            }
        }


        #endregion
    }
}
