/*
 * Keeps the app's user preferences in PlayerPrefs and keeps the settings a connected device stores
 * (LED mode and brightness, sleep timeout, per-channel output) in line with them. One instance
 * survives scene loads. Load reads every key into properties. Most setters change a property,
 * write it through SaveAndNotify and raise PreferenceChangedDetailed only when the formatted value
 * changed; some also send the value to the device through QuariraAppDeviceSettingsProtocol. Device
 * replies arrive through MessageQueueManager events and fill a cache of observed values, and
 * coroutines read settings back after writes and retry once on a mismatch. ConnectionManager
 * events, plus polling from Update, drive a gated post-connect sync and a delayed auto-reconnect
 * with a limited number of retries that yields to another connection automation owner.
 */
using System;
using System.Collections;
using System.Globalization;
using SELDEREX;
using SELDEREX.API;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Persisted as its integer value under the transport keys; ReadTransport falls back to its default
/// for stored integers that name none of these members. Manual keeps the app out of background
/// reconnects, and LastUsed resolves through LastTransport in ResolvePreferredDeviceState.
/// </summary>
public enum QuariraPreferredTransport
{
    Unknown = -1,
    LastUsed = 0,
    BLE = 1,
    Serial = 2,
    Manual = 3,
}

/// <summary>
/// Stored as an integer under AppColorSchemeKey; NormalizeAppColorScheme turns any integer that is
/// not a member back into MatchSystem.
/// </summary>
public enum QuariraAppColorScheme
{
    MatchSystem = 0,
    Light = 1,
    Dark = 2,
}

/// <summary>
/// Master has no PlayerPrefs key of its own: GetNotificationCategoryKey returns an empty string for
/// it, and IsNotificationCategoryEnabled answers with the NotificationsEnabled aggregate instead.
/// </summary>
public enum QuariraNotificationCategory
{
    Master = 0,
    LowBattery = 1,
    ScentEmptyOrExpired = 2,
    UpdateAvailable = 3,
    ProductNews = 4,
    ContentExperiences = 5,
}

/// <summary>
/// Groups are views over the categories. ProductDeviceUpdates is on when any of LowBattery,
/// ScentEmptyOrExpired or UpdateAvailable is on, ContentExperiences maps to its own category, and
/// NewsPromotions maps to ProductNews.
/// </summary>
public enum QuariraNotificationPreferenceGroup
{
    Master = 0,
    ProductDeviceUpdates = 1,
    ContentExperiences = 2,
    NewsPromotions = 3,
}

/// <summary>
/// Never stored directly. GetLedPreset derives it from LedDarkMode and LedBrightnessPercent, and
/// SetLedPreset turns it back into those two values.
/// </summary>
public enum QuariraLedPreset
{
    Off = 0,
    Dim = 1,
    On = 2,
}

/// <summary>
/// Singleton MonoBehaviour. Once Instance is set, Awake destroys any later copy, and the surviving
/// object is marked DontDestroyOnLoad so preferences and the device-settings cache outlive scene
/// changes.
/// </summary>
public class QuariraPreferencesService : MonoBehaviour
{
    /// <summary>
    /// Name of the GameObject that EnsureInstance creates when no instance exists in the scene.
    /// </summary>
    private const string RootName = "Quarira Preferences Service";
    /// <summary>
    /// All preference keys share this prefix except the per-channel scent intensity keys, which use
    /// ScentLabChannelIntensityLevelKeyPrefix and are built by
    /// BuildScentLabChannelIntensityPreferenceKey.
    /// </summary>
    private const string KeyPrefix = "quarira_preferences_";
    private const string AutoReconnectKey = KeyPrefix + "auto_reconnect";
    private const string PreferredTransportKey = KeyPrefix + "preferred_transport";
    private const string LastTransportKey = KeyPrefix + "last_transport";
    private const string LastBleDeviceIdKey = KeyPrefix + "last_ble_device_id";
    private const string LastBleDeviceNameKey = KeyPrefix + "last_ble_device_name";
    private const string LastSerialPortKey = KeyPrefix + "last_serial_port";
    private const string LastConnectedUtcTicksKey = KeyPrefix + "last_connected_utc_ticks";
    private const string OnboardingCompleteKey = KeyPrefix + "onboarding_complete";
    private const string BluetoothEnabledKey = KeyPrefix + "bluetooth_enabled";
    private const string LedDarkModeKey = KeyPrefix + "led_dark_mode";
    private const string LedBrightnessPercentKey = KeyPrefix + "led_brightness_percent";
    private const string SleepTimerEnabledKey = KeyPrefix + "sleep_timer_enabled";
    private const string SleepTimeoutMinutesKey = KeyPrefix + "sleep_timeout_minutes";
    private const string CalibrationIntensityLevelKey = KeyPrefix + "calibration_intensity_level";
    private const string ScentLabChannelIntensityLevelKeyPrefix = "quarira_scent_channel_intensity_level_";
    private const string LastCalibrationUtcTicksKey = KeyPrefix + "last_calibration_utc_ticks";
    private const string AutomaticAppUpdatesEnabledKey = KeyPrefix + "automatic_app_updates_enabled";
    private const string AnalyticsEnabledKey = KeyPrefix + "analytics_enabled";
    private const string CrashReportsEnabledKey = KeyPrefix + "crash_reports_enabled";
    private const string NotificationsEnabledKey = KeyPrefix + "notifications_enabled";
    private const string LowBatteryNotificationsEnabledKey = KeyPrefix + "low_battery_notifications_enabled";
    private const string ScentEmptyOrExpiredNotificationsEnabledKey = KeyPrefix + "scent_empty_or_expired_notifications_enabled";
    private const string UpdateAvailableNotificationsEnabledKey = KeyPrefix + "update_available_notifications_enabled";
    private const string ProductNewsNotificationsEnabledKey = KeyPrefix + "product_news_notifications_enabled";
    private const string ContentExperiencesNotificationsEnabledKey = KeyPrefix + "content_experiences_notifications_enabled";
    private const string NearbyPermissionEnabledKey = KeyPrefix + "nearby_permission_enabled";
    private const string CameraPermissionEnabledKey = KeyPrefix + "camera_permission_enabled";
    private const string AppColorSchemeKey = KeyPrefix + "app_color_scheme";
    /// <summary>
    /// Auto-reconnect timing. The first attempt waits 0.75 s after it is queued, and each retry
    /// after a failure or deferral waits 2 s. ScheduleAutoReconnectRetryAfterFailure allows 3
    /// retries, so one queued reconnect makes at most 4 attempts before something resets the
    /// counter.
    /// </summary>
    private const float AutoReconnectStartupDelaySeconds = 0.75f;
    private const float AutoReconnectRetryDelaySeconds = 2f;
    private const int AutoReconnectMaxRetryAttempts = 3;
    /// <summary>
    /// The Dim preset writes 25 % and the On preset 100 %. The 100 is also the upper clamp for
    /// brightness and for the legacy master volume, and it is the master volume value
    /// ApplyDesiredDeviceSettings aims for.
    /// </summary>
    private const int DimLedBrightnessPercent = 25;
    private const int FullLedBrightnessPercent = 100;
    /// <summary>
    /// LED write timing. Brightness is sent 0.2 s after a mode write that leaves dark mode. Preset
    /// verification waits 1.5 s after the write, requests readback, waits 0.45 s for the replies,
    /// and makes at most 2 such rounds.
    /// </summary>
    private const float LedBrightnessApplyAfterModeDelaySeconds = 0.2f;
    private const float LedPresetReadbackVerifyDelaySeconds = 1.5f;
    private const float LedPresetReadbackResponseSettleSeconds = 0.45f;
    private const int LedPresetVerificationMaxAttempts = 2;
    /// <summary>
    /// Same verification timing as the LED preset check, applied to the sleep timeout write.
    /// </summary>
    private const float SleepTimeoutReadbackVerifyDelaySeconds = 1.5f;
    private const float SleepTimeoutReadbackResponseSettleSeconds = 0.45f;
    private const int SleepTimeoutVerificationMaxAttempts = 2;
    /// <summary>
    /// Post-connect gates. The critical-metadata resolve runs for up to 8 s, and a deferred sync is
    /// rechecked no sooner than 0.75 s after each deferral. After 45 s of waiting for DeviceStatus
    /// init, a warning is logged once while the sync stays deferred.
    /// </summary>
    private const float PostConnectCriticalMetadataTimeoutSeconds = 8f;
    private const float PostConnectDeviceSettingsBootstrapGraceSeconds = 0.75f;
    private const float PostConnectDeviceStatusInitDeferTimeoutSeconds = 45f;
    /// <summary>
    /// The first readback after connecting waits up to 8 s for a full set of replies. When that
    /// pass writes anything, a second readback follows 1.5 s later.
    /// </summary>
    private const float DeviceSettingsInitialReadTimeoutSeconds = 8f;
    private const float DeviceSettingsPostWriteReadbackDelaySeconds = 1.5f;
    /// <summary>
    /// Firmware at or above 3.2.0 answers settings read requests. From 3.4.0 the device uses
    /// per-channel volumes, while 3.2.x–3.3.x use channel muting plus a legacy master volume. Below
    /// 3.2.0, settings are written without reading them first.
    /// </summary>
    private static readonly Version DeviceSettingsReadbackMinFirmwareVersion = new Version(3, 2, 0);
    private static readonly Version DeviceChannelVolumeMinFirmwareVersion = new Version(3, 4, 0);
    /// <summary>
    /// Sleep timeout range used by NormalizeSleepTimeoutMinutes: input of zero or less becomes 30,
    /// and the result is clamped to 1–60 minutes. On the device side, a value of 0 means the timer
    /// is off.
    /// </summary>
    private const int DefaultSleepTimeoutMinutes = 30;
    private const int MinSleepTimeoutMinutes = 1;
    private const int MaxSleepTimeoutMinutes = 60;
    /// <summary>
    /// Time.unscaledTime at or after which TryBeginQueuedAutoReconnect may start a queued attempt;
    /// -1 means nothing is queued.
    /// </summary>
    private float autoReconnectNotBeforeRealtime = -1f;
    /// <summary>
    /// ConnectionManager whose events are currently subscribed. HookConnectionManager compares
    /// against it every frame, so a replaced instance gets hooked and the old one unhooked.
    /// </summary>
    private SELDEREX.ConnectionManager hookedConnectionManager;
    /// <summary>
    /// Owner name last reported by ShouldDeferSharedAutoReconnect. It is kept so the deferral is
    /// logged once per owner, and a release line is logged once the owner stops deferring.
    /// </summary>
    private string autoReconnectDeferralOwner = string.Empty;
    /// <summary>
    /// Device-reported channel state. Muting is copied whole from a reply, while volumes and their
    /// known flags are 16-slot arrays filled one channel at a time. The desired, pending and retry
    /// arrays track volume writes that were sent but not yet acknowledged. All are null until first
    /// used and again after ClearDeviceSettingsCache.
    /// </summary>
    private bool[] deviceChannelMuting;
    private byte[] deviceChannelVolumes;
    private bool[] deviceChannelVolumeKnown;
    private byte[] desiredDeviceChannelVolumes;
    private bool[] deviceChannelVolumeApplyPending;
    private int[] deviceChannelVolumeRetryCounts;
    /// <summary>
    /// True once the matching key exists in PlayerPrefs. Until then Save leaves those keys
    /// unwritten, so AdoptMissingPreferencesFromObservedDevice can take the first connected
    /// device's LED and sleep values as the preference.
    /// </summary>
    private bool hasStoredLedDarkModePreference;
    private bool hasStoredLedBrightnessPreference;
    private bool hasStoredSleepTimerPreference;
    private bool hasStoredSleepTimeoutPreference;
    /// <summary>
    /// Set at the end of Load. QueueAutoReconnectIfPossible does nothing before it is set, and the
    /// connection handlers call Load first while it is false.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Per-session reconnect state. The attempted flag blocks a second attempt until a disconnect,
    /// a failure retry or a connection setter clears it. The suppressed flag blocks attempts until
    /// a setter or ResumeAutoReconnectForCurrentSession clears it. The retry counter caps failure
    /// retries at AutoReconnectMaxRetryAttempts.
    /// </summary>
    private bool autoReconnectAttemptedThisSession;
    private bool autoReconnectSuppressedForCurrentSession;
    private int autoReconnectRetryAttempts;
    /// <summary>
    /// Coroutine handles. Each has a Stop method that stops it and nulls the field, and each
    /// coroutine nulls its own field when it exits, so a non-null value means one is in flight.
    /// </summary>
    private Coroutine deviceSettingsReadbackRoutine;
    private Coroutine ledBrightnessApplyRoutine;
    private Coroutine ledPresetVerificationRoutine;
    /// <summary>
    /// Time.realtimeSinceStartup when the LED preset check sent its readback. The next LED
    /// brightness reply logs the round trip and resets this to -1.
    /// </summary>
    private float ledReadbackDispatchRealtime = -1f;
    private Coroutine sleepTimeoutVerificationRoutine;
    private Coroutine postConnectCriticalMetadataRoutine;
    /// <summary>
    /// Post-connect sync gate for the current connection. The deferred flag marks a sync waiting
    /// for Update. The two settled flags latch once critical metadata and DeviceStatus init are
    /// done. The earliest and deadline fields hold Time.unscaledTime values, with -1 meaning unset.
    /// HandleDisconnected resets all of them.
    /// </summary>
    private bool postConnectDeviceSettingsSyncDeferred;
    private bool postConnectCriticalMetadataSettledForCurrentConnection;
    private bool postConnectDeviceStatusInitSettledForCurrentConnection;
    private bool postConnectDeviceStatusInitTimeoutLoggedForCurrentConnection;
    private float postConnectDeviceSettingsSyncEarliestRealtime = -1f;
    private float postConnectDeviceStatusInitWaitDeadlineRealtime = -1f;
    private string postConnectDeviceSettingsSyncDeferReason = string.Empty;

    /// <summary>
    /// Set by Awake or EnsureInstance.
    /// </summary>
    public static QuariraPreferencesService Instance { get; private set; }
    /// <summary>
    /// PreferencesChanged fires after every SaveAndNotify and after device values are adopted.
    /// DeviceSettingsChanged fires when the device cache or pending channel writes change.
    /// PreferenceChangedDetailed carries key, category, old and new text for one changed setting.
    /// AutoReconnectAttemptStarted fires just before a queued reconnect calls
    /// TryBeginPreferredConnection.
    /// </summary>
    public event Action PreferencesChanged;
    public event Action DeviceSettingsChanged;
    public event Action<QuariraPreferenceChange> PreferenceChangedDetailed;
    public event Action AutoReconnectAttemptStarted;

    public bool AutoReconnectEnabled { get; private set; }
    public QuariraPreferredTransport PreferredTransport { get; private set; }
    public QuariraPreferredTransport LastTransport { get; private set; }
    public string LastBleDeviceId { get; private set; }
    public string LastBleDeviceName { get; private set; }
    public string LastSerialPort { get; private set; }
    public long LastConnectedUtcTicks { get; private set; }
    public bool OnboardingComplete { get; private set; }
    public bool BluetoothEnabled { get; private set; }
    public bool LedDarkMode { get; private set; }
    public int LedBrightnessPercent { get; private set; }
    public bool SleepTimerEnabled { get; private set; }
    public int SleepTimeoutMinutes { get; private set; }
    public int CalibrationIntensityLevel { get; private set; }
    public long LastCalibrationUtcTicks { get; private set; }
    public bool AutomaticAppUpdatesEnabled { get; private set; }
    public bool AnalyticsEnabled { get; private set; }
    public bool CrashReportsEnabled { get; private set; }
    public bool NotificationsEnabled { get; private set; }
    public bool LowBatteryNotificationsEnabled { get; private set; }
    public bool ScentEmptyOrExpiredNotificationsEnabled { get; private set; }
    public bool UpdateAvailableNotificationsEnabled { get; private set; }
    public bool ProductNewsNotificationsEnabled { get; private set; }
    public bool ContentExperiencesNotificationsEnabled { get; private set; }
    /// <summary>
    /// Derived, not stored: true when any of its three categories is on. Writing it goes through
    /// SetProductDeviceUpdatesNotificationsEnabled, which sets all three.
    /// </summary>
    public bool ProductDeviceUpdatesNotificationsEnabled => LowBatteryNotificationsEnabled || ScentEmptyOrExpiredNotificationsEnabled || UpdateAvailableNotificationsEnabled;
    public bool NewsPromotionsNotificationsEnabled => ProductNewsNotificationsEnabled;
    public bool NearbyPermissionEnabled { get; private set; }
    public bool CameraPermissionEnabled { get; private set; }
    public QuariraAppColorScheme AppColorScheme { get; private set; }
    /// <summary>
    /// Cache of values read back from the device. Each Has flag says whether the value beside it
    /// came from a reply on the current connection, and HandleConnected and HandleDisconnected
    /// clear the cache. DeviceSettingsLastSyncedUtcTicks is the UTC tick count of the last reply,
    /// or 0 when the cache is empty.
    /// </summary>
    public bool HasDeviceLedMode { get; private set; }
    public bool DeviceLedDarkMode { get; private set; }
    public bool HasDeviceLedBrightnessPercent { get; private set; }
    public int DeviceLedBrightnessPercent { get; private set; }
    public bool HasDeviceSleepTimeoutMinutes { get; private set; }
    public int DeviceSleepTimeoutMinutes { get; private set; }
    public bool HasDeviceLegacyMasterVolumePercent { get; private set; }
    public int DeviceLegacyMasterVolumePercent { get; private set; }
    public bool HasDeviceChannelMuting { get; private set; }
    public bool HasDeviceChannelVolumes { get; private set; }
    public long DeviceSettingsLastSyncedUtcTicks { get; private set; }
    /// <summary>
    /// Text describing the latest serial connection failure. TryBeginPreferredConnection and
    /// TryBeginNewDevicePairing clear it first, and the serial failure paths fill it from
    /// BuildSerialConnectionFailureMessage.
    /// </summary>
    public string LastConnectionActionFailureReason { get; private set; }

    /// <summary>
    /// Returns the live instance. Otherwise it adopts one already in the scene or creates a
    /// persistent GameObject for it. Load is called explicitly on the returned instance; when Awake
    /// has also run, the second Load just rereads the same PlayerPrefs keys.
    /// </summary>
    public static QuariraPreferencesService EnsureInstance()
    {
        if (Instance != null)
        {
            return Instance;
        }

        QuariraPreferencesService existing = FindObjectOfType<QuariraPreferencesService>();
        if (existing != null)
        {
            Instance = existing;
            Instance.Load();
            return Instance;
        }

        GameObject root = new GameObject(RootName);
        DontDestroyOnLoad(root);
        Instance = root.AddComponent<QuariraPreferencesService>();
        Instance.Load();
        return Instance;
    }

    /// <summary>
    /// A second copy destroys its whole GameObject, so nothing else should live on that object.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
        Load();
    }

    /// <summary>
    /// Each subscription is removed before it is added, so repeated enable cycles leave one handler
    /// per event from this instance. Hooking the ConnectionManager and queueing a reconnect here
    /// starts the startup reconnect timer as soon as the service is active.
    /// </summary>
    private void OnEnable()
    {
        SELDEREXMessage.OnScentNameReceived.RemoveListener(HandleScentNameReceived);
        SELDEREXMessage.OnScentNameReceived.AddListener(HandleScentNameReceived);
        MessageQueueManager.OnHandleResponse.RemoveListener(HandleDeviceSettingsResponse);
        MessageQueueManager.OnHandleResponse.AddListener(HandleDeviceSettingsResponse);
        MessageQueueManager.OnRequestCompleted.RemoveListener(HandleDeviceSettingsRequestCompleted);
        MessageQueueManager.OnRequestCompleted.AddListener(HandleDeviceSettingsRequestCompleted);
        MessageQueueManager.OnRequestTimedOut.RemoveListener(HandleDeviceSettingsRequestTimedOut);
        MessageQueueManager.OnRequestTimedOut.AddListener(HandleDeviceSettingsRequestTimedOut);
        DeviceStatus.OnInitComplete -= HandleDeviceStatusInitComplete;
        DeviceStatus.OnInitComplete += HandleDeviceStatusInitComplete;
        QuariraDeviceBootstrapCoordinator.CriticalMetadataPhaseEnded -= HandleCriticalMetadataPhaseEnded;
        QuariraDeviceBootstrapCoordinator.CriticalMetadataPhaseEnded += HandleCriticalMetadataPhaseEnded;
        HookConnectionManager();
        QueueAutoReconnectIfPossible();
    }

    /// <summary>
    /// Polled every frame. It hooks a replaced ConnectionManager, starts a queued auto-reconnect
    /// once its time arrives, and releases a deferred post-connect sync once its gates open.
    /// </summary>
    private void Update()
    {
        HookConnectionManager();
        TryBeginQueuedAutoReconnect();
        TryFlushDeferredPostConnectDeviceSettingsSync();
    }

    /// <summary>
    /// Mirrors OnEnable and also stops every coroutine this service owns, so no delayed write or
    /// readback runs while it is disabled.
    /// </summary>
    private void OnDisable()
    {
        SELDEREXMessage.OnScentNameReceived.RemoveListener(HandleScentNameReceived);
        MessageQueueManager.OnHandleResponse.RemoveListener(HandleDeviceSettingsResponse);
        MessageQueueManager.OnRequestCompleted.RemoveListener(HandleDeviceSettingsRequestCompleted);
        MessageQueueManager.OnRequestTimedOut.RemoveListener(HandleDeviceSettingsRequestTimedOut);
        DeviceStatus.OnInitComplete -= HandleDeviceStatusInitComplete;
        QuariraDeviceBootstrapCoordinator.CriticalMetadataPhaseEnded -= HandleCriticalMetadataPhaseEnded;
        StopLedBrightnessApplyRoutine();
        StopLedPresetVerificationRoutine();
        StopSleepTimeoutVerificationRoutine();
        StopDeviceSettingsReadbackRoutine();
        StopPostConnectCriticalMetadataRoutine();
        UnhookConnectionManager();
    }

    /// <summary>
    /// Reads every preference from PlayerPrefs, applying defaults and clamps. It writes back only
    /// when it had to force the notification state; otherwise PlayerPrefs is not written.
    /// </summary>
    public void Load()
    {
        bool preferenceNormalized = false;
        // Captured before the reads so that Save and AdoptMissingPreferencesFromObservedDevice can
        // tell which of these four were ever chosen rather than merely defaulted.
        hasStoredLedDarkModePreference = PlayerPrefs.HasKey(LedDarkModeKey);
        hasStoredLedBrightnessPreference = PlayerPrefs.HasKey(LedBrightnessPercentKey);
        hasStoredSleepTimerPreference = PlayerPrefs.HasKey(SleepTimerEnabledKey);
        hasStoredSleepTimeoutPreference = PlayerPrefs.HasKey(SleepTimeoutMinutesKey);

        // Absent keys default to on for auto-reconnect, Bluetooth, sleep timer, app updates,
        // analytics, crash reports, notifications and both permissions, and to off for onboarding
        // and LED dark mode.
        AutoReconnectEnabled = PlayerPrefs.GetInt(AutoReconnectKey, 1) == 1;
        PreferredTransport = NormalizePreferredTransport(ReadTransport(PreferredTransportKey, QuariraPreferredTransport.LastUsed));
        LastTransport = NormalizeLastTransport(ReadTransport(LastTransportKey, QuariraPreferredTransport.BLE));
        LastBleDeviceId = CleanSavedString(PlayerPrefs.GetString(LastBleDeviceIdKey, string.Empty));
        LastBleDeviceName = CleanSavedString(PlayerPrefs.GetString(LastBleDeviceNameKey, string.Empty));
        LastSerialPort = CleanSavedString(PlayerPrefs.GetString(LastSerialPortKey, string.Empty));
        LastConnectedUtcTicks = ReadLong(LastConnectedUtcTicksKey, 0L);
        OnboardingComplete = PlayerPrefs.GetInt(OnboardingCompleteKey, 0) == 1;
        BluetoothEnabled = PlayerPrefs.GetInt(BluetoothEnabledKey, 1) == 1;
        LedDarkMode = PlayerPrefs.GetInt(LedDarkModeKey, 0) == 1;
        // Brightness is clamped to 1–100, so a stored 0 loads as 1; the default is full
        // brightness.
        LedBrightnessPercent = Mathf.Clamp(PlayerPrefs.GetInt(LedBrightnessPercentKey, FullLedBrightnessPercent), 1, FullLedBrightnessPercent);
        SleepTimerEnabled = PlayerPrefs.GetInt(SleepTimerEnabledKey, 1) == 1;
        SleepTimeoutMinutes = NormalizeSleepTimeoutMinutes(PlayerPrefs.GetInt(SleepTimeoutMinutesKey, DefaultSleepTimeoutMinutes));
        // Calibration level is kept to 1–4, with 4 as the default.
        CalibrationIntensityLevel = Mathf.Clamp(PlayerPrefs.GetInt(CalibrationIntensityLevelKey, 4), 1, 4);
        LastCalibrationUtcTicks = ReadLong(LastCalibrationUtcTicksKey, 0L);
        AutomaticAppUpdatesEnabled = PlayerPrefs.GetInt(AutomaticAppUpdatesEnabledKey, 1) == 1;
        AnalyticsEnabled = PlayerPrefs.GetInt(AnalyticsEnabledKey, 1) == 1;
        CrashReportsEnabled = PlayerPrefs.GetInt(CrashReportsEnabledKey, 1) == 1;
        NotificationsEnabled = PlayerPrefs.GetInt(NotificationsEnabledKey, 1) == 1;
        // A category key absent from PlayerPrefs inherits the master switch, so a store that only
        // ever held the master key keeps its meaning.
        LowBatteryNotificationsEnabled = ReadBool(LowBatteryNotificationsEnabledKey, NotificationsEnabled);
        ScentEmptyOrExpiredNotificationsEnabled = ReadBool(ScentEmptyOrExpiredNotificationsEnabledKey, NotificationsEnabled);
        UpdateAvailableNotificationsEnabled = ReadBool(UpdateAvailableNotificationsEnabledKey, NotificationsEnabled);
        ProductNewsNotificationsEnabled = ReadBool(ProductNewsNotificationsEnabledKey, NotificationsEnabled);
        ContentExperiencesNotificationsEnabled = ReadBool(ContentExperiencesNotificationsEnabledKey, NotificationsEnabled);
        // When the notification manager has a stored permission answer and it is a denial, every
        // category is forced off here, and the change is written back at the end of Load.
        if (NotificationsManager.HasStoredNotificationPreference() && !NotificationsManager.GetStoredNotificationsGranted())
        {
            preferenceNormalized = SetAllNotificationCategories(false);
        }
        NearbyPermissionEnabled = PlayerPrefs.GetInt(NearbyPermissionEnabledKey, 1) == 1;
        CameraPermissionEnabled = PlayerPrefs.GetInt(CameraPermissionEnabledKey, 1) == 1;
        AppColorScheme = ReadAppColorScheme(AppColorSchemeKey, QuariraAppColorScheme.MatchSystem);
        // The master switch is recomputed as the OR of the five categories, overriding the stored
        // master key. For example, master stored as 1 with all five categories stored as 0 loads
        // as off.
        UpdateNotificationsAggregate();
        loaded = true;

        if (preferenceNormalized)
        {
            Save();
        }
    }

    /// <summary>
    /// Writes every preference key and flushes with PlayerPrefs.Save. Saved device strings are
    /// trimmed first, so surrounding whitespace does not reach storage.
    /// </summary>
    public void Save()
    {
        LastBleDeviceId = CleanSavedString(LastBleDeviceId);
        LastBleDeviceName = CleanSavedString(LastBleDeviceName);
        LastSerialPort = CleanSavedString(LastSerialPort);

        PlayerPrefs.SetInt(AutoReconnectKey, AutoReconnectEnabled ? 1 : 0);
        PlayerPrefs.SetInt(PreferredTransportKey, (int)PreferredTransport);
        PlayerPrefs.SetInt(LastTransportKey, (int)LastTransport);
        PlayerPrefs.SetString(LastBleDeviceIdKey, LastBleDeviceId ?? string.Empty);
        PlayerPrefs.SetString(LastBleDeviceNameKey, LastBleDeviceName ?? string.Empty);
        PlayerPrefs.SetString(LastSerialPortKey, LastSerialPort ?? string.Empty);
        PlayerPrefs.SetString(LastConnectedUtcTicksKey, LastConnectedUtcTicks.ToString());
        PlayerPrefs.SetInt(OnboardingCompleteKey, OnboardingComplete ? 1 : 0);
        PlayerPrefs.SetInt(BluetoothEnabledKey, BluetoothEnabled ? 1 : 0);
        // LED and sleep keys are written only once their preference has been stored. Until then
        // the keys stay absent, so the defaults can still be replaced by device values after a
        // connection.
        if (hasStoredLedDarkModePreference)
        {
            PlayerPrefs.SetInt(LedDarkModeKey, LedDarkMode ? 1 : 0);
        }
        if (hasStoredLedBrightnessPreference)
        {
            PlayerPrefs.SetInt(LedBrightnessPercentKey, Mathf.Clamp(LedBrightnessPercent, 1, FullLedBrightnessPercent));
        }
        if (hasStoredSleepTimerPreference)
        {
            PlayerPrefs.SetInt(SleepTimerEnabledKey, SleepTimerEnabled ? 1 : 0);
        }
        if (hasStoredSleepTimeoutPreference)
        {
            PlayerPrefs.SetInt(SleepTimeoutMinutesKey, NormalizeSleepTimeoutMinutes(SleepTimeoutMinutes));
        }
        PlayerPrefs.SetInt(CalibrationIntensityLevelKey, Mathf.Clamp(CalibrationIntensityLevel, 1, 4));
        PlayerPrefs.SetString(LastCalibrationUtcTicksKey, LastCalibrationUtcTicks.ToString(CultureInfo.InvariantCulture));
        PlayerPrefs.SetInt(AutomaticAppUpdatesEnabledKey, AutomaticAppUpdatesEnabled ? 1 : 0);
        PlayerPrefs.SetInt(AnalyticsEnabledKey, AnalyticsEnabled ? 1 : 0);
        PlayerPrefs.SetInt(CrashReportsEnabledKey, CrashReportsEnabled ? 1 : 0);
        PlayerPrefs.SetInt(NotificationsEnabledKey, NotificationsEnabled ? 1 : 0);
        PlayerPrefs.SetInt(LowBatteryNotificationsEnabledKey, LowBatteryNotificationsEnabled ? 1 : 0);
        PlayerPrefs.SetInt(ScentEmptyOrExpiredNotificationsEnabledKey, ScentEmptyOrExpiredNotificationsEnabled ? 1 : 0);
        PlayerPrefs.SetInt(UpdateAvailableNotificationsEnabledKey, UpdateAvailableNotificationsEnabled ? 1 : 0);
        PlayerPrefs.SetInt(ProductNewsNotificationsEnabledKey, ProductNewsNotificationsEnabled ? 1 : 0);
        PlayerPrefs.SetInt(ContentExperiencesNotificationsEnabledKey, ContentExperiencesNotificationsEnabled ? 1 : 0);
        PlayerPrefs.SetInt(NearbyPermissionEnabledKey, NearbyPermissionEnabled ? 1 : 0);
        PlayerPrefs.SetInt(CameraPermissionEnabledKey, CameraPermissionEnabled ? 1 : 0);
        PlayerPrefs.SetInt(AppColorSchemeKey, (int)AppColorScheme);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Enabling clears session suppression, the attempt flag and the retry count, then queues a
    /// reconnect after the startup delay if there is a target. Disabling drops any queued attempt
    /// and stops a BLE scan, or a BLE connect that has not finished.
    /// </summary>
    public void SetAutoReconnectEnabled(bool enabled)
    {
        bool oldValue = AutoReconnectEnabled;
        AutoReconnectEnabled = enabled;
        if (enabled)
        {
            autoReconnectSuppressedForCurrentSession = false;
            autoReconnectAttemptedThisSession = false;
            autoReconnectRetryAttempts = 0;
            QueueAutoReconnectIfPossible();
        }
        else
        {
            autoReconnectNotBeforeRealtime = -1f;
            autoReconnectRetryAttempts = 0;
            StopBleReconnectAttemptForDisabledAutoReconnect();
        }
        SaveAndNotify();
        NotifyPreferenceChanged("auto_reconnect", "connection", oldValue, AutoReconnectEnabled);
    }

    /// <summary>
    /// Marks the session as attempted and suppressed, which stops TryBeginQueuedAutoReconnect and
    /// HandleDisconnected from starting a reconnect. It also clears the BLE target held by
    /// ConnectionManager.
    /// </summary>
    public void SuppressAutoReconnectForCurrentSession()
    {
        autoReconnectSuppressedForCurrentSession = true;
        autoReconnectAttemptedThisSession = true;
        autoReconnectNotBeforeRealtime = -1f;
        autoReconnectRetryAttempts = 0;
        ClearQueuedBleAutoReconnectTarget();
    }

    /// <summary>
    /// Lifts only the suppression flag. autoReconnectAttemptedThisSession stays true, so no
    /// reconnect is queued until a disconnect, a failure retry or a connection setter clears it.
    /// </summary>
    public void ResumeAutoReconnectForCurrentSession()
    {
        autoReconnectSuppressedForCurrentSession = false;
    }

    /// <summary>
    /// Normalizes the value, keeps BluetoothEnabled consistent with a BLE or Serial choice, and
    /// resets session reconnect state so the new transport gets a fresh attempt.
    /// </summary>
    public void SetPreferredTransport(QuariraPreferredTransport transport)
    {
        QuariraPreferredTransport oldValue = PreferredTransport;
        PreferredTransport = NormalizePreferredTransport(transport);
        SyncBluetoothPreferenceFromPreferredTransport();
        autoReconnectSuppressedForCurrentSession = false;
        autoReconnectAttemptedThisSession = false;
        autoReconnectRetryAttempts = 0;
        QueueAutoReconnectIfPossible();
        SaveAndNotify();
        NotifyPreferenceChanged("preferred_transport", "connection", oldValue, PreferredTransport);
    }

    /// <summary>
    /// Bluetooth on forces the BLE transport. Off picks Serial when IsSerialTransportSupported is
    /// true, otherwise Manual. Turning it off clears the queued time and ConnectionManager's BLE
    /// target but, unlike disabling auto-reconnect, does not stop a scan or connect already
    /// running.
    /// </summary>
    public void SetBluetoothEnabled(bool enabled)
    {
        bool oldValue = BluetoothEnabled;
        BluetoothEnabled = enabled;
        PreferredTransport = enabled
            ? QuariraPreferredTransport.BLE
            : (IsSerialTransportSupported() ? QuariraPreferredTransport.Serial : QuariraPreferredTransport.Manual);
        if (enabled)
        {
            autoReconnectSuppressedForCurrentSession = false;
            autoReconnectAttemptedThisSession = false;
            autoReconnectRetryAttempts = 0;
            QueueAutoReconnectIfPossible();
        }
        else
        {
            autoReconnectNotBeforeRealtime = -1f;
            autoReconnectRetryAttempts = 0;
            ClearQueuedBleAutoReconnectTarget();
        }
        SaveAndNotify();
        NotifyPreferenceChanged("bluetooth_enabled", "connection", oldValue, BluetoothEnabled);
    }

    /// <summary>
    /// Stores and persists the choice before sending, so the preference changes even with no
    /// device. The return value is what the protocol call reports, or false when there is no
    /// ConnectionManager. Brightness is not resent here.
    /// </summary>
    public bool SetLedDarkMode(bool darkMode, bool sendIfConnected = true)
    {
        bool oldValue = LedDarkMode;
        LedDarkMode = darkMode;
        hasStoredLedDarkModePreference = true;
        SaveAndNotify();
        NotifyPreferenceChanged("led_dark_mode", "led", oldValue, LedDarkMode);

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        return manager != null && QuariraAppDeviceSettingsProtocol.SetLedDarkMode(manager, darkMode, sendIfConnected);
    }

    /// <summary>
    /// Brightness is clamped to 1–100 and saved in every case. It is sent only while dark mode is
    /// off; in dark mode the call returns false and the value waits until
    /// ApplyLedPreferencesToConnectionManager next runs with dark mode off.
    /// </summary>
    public bool SetLedBrightnessPercent(int percent, bool sendIfConnected = true)
    {
        int oldValue = LedBrightnessPercent;
        LedBrightnessPercent = Mathf.Clamp(percent, 1, FullLedBrightnessPercent);
        hasStoredLedBrightnessPreference = true;
        SaveAndNotify();
        NotifyPreferenceChanged("led_brightness_percent", "led", oldValue, LedBrightnessPercent);

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager != null)
        {
            return !LedDarkMode && QuariraAppDeviceSettingsProtocol.SetLedBrightnessPercent(manager, LedBrightnessPercent, sendIfConnected);
        }
        return false;
    }

    /// <summary>
    /// Dark mode gives Off. Otherwise brightness above 50 is On and 1–50 is Dim: 50 gives Dim, 51
    /// gives On, and the Dim preset's 25 reads back as Dim.
    /// </summary>
    public QuariraLedPreset GetLedPreset()
    {
        if (LedDarkMode)
        {
            return QuariraLedPreset.Off;
        }
        return LedBrightnessPercent > 50 ? QuariraLedPreset.On : QuariraLedPreset.Dim;
    }

    public string BuildLedPresetSummary()
    {
        switch (GetLedPreset())
        {
            case QuariraLedPreset.Off:
                return "LED is off";
            case QuariraLedPreset.Dim:
                return "LED is dimmed";
            default:
                return "LED is on";
        }
    }

    public string BuildLedPresetDetails()
    {
        switch (GetLedPreset())
        {
            case QuariraLedPreset.Off:
                return "Indicator light is turned off";
            case QuariraLedPreset.Dim:
                return "Reduced brightness for low-light environments";
            default:
                return "Full brightness for easy visibility";
        }
    }

    /// <summary>
    /// Turns a preset into dark mode and brightness. Choosing the preset already in effect sends
    /// nothing and returns false, but still marks both LED preferences as stored, saving only if
    /// one of them was not yet stored. Off leaves the last brightness in place; a later Dim or On
    /// overwrites it.
    /// </summary>
    public bool SetLedPreset(QuariraLedPreset preset, bool sendIfConnected = true)
    {
        QuariraLedPreset oldPreset = GetLedPreset();
        if (oldPreset == preset)
        {
            bool presetPreferencesStored = hasStoredLedDarkModePreference && hasStoredLedBrightnessPreference;
            hasStoredLedDarkModePreference = true;
            hasStoredLedBrightnessPreference = true;
            if (!presetPreferencesStored)
            {
                SaveAndNotify();
            }
            return false;
        }

        switch (preset)
        {
            case QuariraLedPreset.Off:
                LedDarkMode = true;
                break;
            case QuariraLedPreset.Dim:
                LedDarkMode = false;
                LedBrightnessPercent = DimLedBrightnessPercent;
                break;
            default:
                LedDarkMode = false;
                LedBrightnessPercent = FullLedBrightnessPercent;
                break;
        }

        hasStoredLedDarkModePreference = true;
        hasStoredLedBrightnessPreference = true;
        SaveAndNotify();
        NotifyPreferenceChanged("led_preset", "led", oldPreset, GetLedPreset());

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager != null)
        {
            // A readback check follows the write. It starts only when sendIfConnected is true, the
            // device is connected and its firmware supports readback.
            bool sent = ApplyLedPreferencesToConnectionManager(manager, sendIfConnected);
            QueueLedPresetReadbackVerification(preset, sendIfConnected);
            return sent;
        }

        return false;
    }

    /// <summary>
    /// Turning the timer on reuses SleepTimeoutMinutes, or 30 if it is not positive; turning it off
    /// sends 0. When both the enabled flag and the minutes the device would get are unchanged,
    /// nothing is sent and false is returned, though both sleep preferences are marked stored.
    /// </summary>
    public bool SetSleepTimer(bool enabled, bool sendIfConnected = true)
    {
        bool oldValue = SleepTimerEnabled;
        // Example: with the timer off and SleepTimeoutMinutes at 15, oldMinutes is 0 and enabling
        // gives newMinutes 15, so the call goes on and sends 15.
        int oldMinutes = GetDesiredSleepTimeoutMinutesForDevice();
        int newMinutes = enabled
            ? (SleepTimeoutMinutes > 0 ? SleepTimeoutMinutes : DefaultSleepTimeoutMinutes)
            : 0;
        if (SleepTimerEnabled == enabled && oldMinutes == newMinutes)
        {
            bool sleepPreferencesStored = hasStoredSleepTimerPreference && hasStoredSleepTimeoutPreference;
            hasStoredSleepTimerPreference = true;
            hasStoredSleepTimeoutPreference = true;
            if (!sleepPreferencesStored)
            {
                SaveAndNotify();
            }
            return false;
        }

        SleepTimerEnabled = enabled;
        if (SleepTimerEnabled && SleepTimeoutMinutes <= 0)
        {
            SleepTimeoutMinutes = DefaultSleepTimeoutMinutes;
        }
        hasStoredSleepTimerPreference = true;
        hasStoredSleepTimeoutPreference = true;
        SaveAndNotify();
        NotifyPreferenceChanged("sleep_timer_enabled", "sleep", oldValue, SleepTimerEnabled);
        return ApplySleepTimeout(sendIfConnected);
    }

    /// <summary>
    /// Zero or less turns the timer off and keeps the last minutes for a later re-enable. A
    /// positive value is normalized to 1–60 and enables the timer. For example, 90 stores and sends
    /// 60, while 0 sends 0 and SleepTimeoutMinutes keeps its old value.
    /// </summary>
    public bool SetSleepTimeoutMinutes(int minutes, bool sendIfConnected = true)
    {
        int oldMinutes = GetDesiredSleepTimeoutMinutesForDevice();
        bool enabled = minutes > 0;
        int normalizedMinutes = enabled ? NormalizeSleepTimeoutMinutes(minutes) : 0;
        if (SleepTimerEnabled == enabled && GetDesiredSleepTimeoutMinutesForDevice() == normalizedMinutes)
        {
            bool sleepPreferencesStored = hasStoredSleepTimerPreference && hasStoredSleepTimeoutPreference;
            hasStoredSleepTimerPreference = true;
            hasStoredSleepTimeoutPreference = true;
            if (!sleepPreferencesStored)
            {
                SaveAndNotify();
            }
            return false;
        }

        if (minutes <= 0)
        {
            SleepTimerEnabled = false;
        }
        else
        {
            SleepTimeoutMinutes = NormalizeSleepTimeoutMinutes(minutes);
            SleepTimerEnabled = true;
        }
        hasStoredSleepTimerPreference = true;
        hasStoredSleepTimeoutPreference = true;
        SaveAndNotify();
        NotifyPreferenceChanged("sleep_timeout_minutes", "sleep", oldMinutes, GetDesiredSleepTimeoutMinutesForDevice());
        return ApplySleepTimeout(sendIfConnected);
    }

    /// <summary>
    /// Uses the same normalization as storage, so 60 shows as "1 hour".
    /// </summary>
    public string BuildSleepTimeoutSummary()
    {
        return SleepTimerEnabled ? FormatSleepTimeoutMinutes(SleepTimeoutMinutes) : "Off";
    }

    /// <summary>
    /// Sets the default level and overwrites all 16 per-channel scent levels with it, replacing any
    /// per-channel choice. Channel-volume firmware gets all 16 volumes at once, with named disabled
    /// scents at 0. Older firmware only gets its channel muting resent.
    /// </summary>
    public void SetCalibrationIntensityLevel(int level)
    {
        int oldValue = CalibrationIntensityLevel;
        CalibrationIntensityLevel = Mathf.Clamp(level, 1, 4);
        for (int channelIndex = 0; channelIndex < 16; channelIndex++)
        {
            PlayerPrefs.SetInt(BuildScentLabChannelIntensityPreferenceKey(channelIndex), CalibrationIntensityLevel);
        }
        bool usesChannelVolume = DeviceSupportsChannelVolume();
        SaveAndNotify();
        NotifyPreferenceChanged("calibration_intensity_level", "calibration", oldValue, CalibrationIntensityLevel);

        if (usesChannelVolume)
        {
            SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
            byte[] desiredVolumes = BuildDesiredChannelVolumes();
            // Pending-write bookkeeping is recorded only after the protocol accepts the batch, so
            // a failed send leaves no pending entries for acknowledgements to match.
            if (manager != null && manager.isConnected && desiredVolumes != null && QuariraAppDeviceSettingsProtocol.SetChannelVolumes(manager, desiredVolumes, true))
            {
                StoreQueuedDeviceChannelVolumes(desiredVolumes);
            }
        }
        else
        {
            // With compareAgainstObserved true, muting is resent only when it differs from the
            // last muting read from the device.
            ApplySavedScentLabChannelOutputSettingsToConnectedDevice(true, true);
        }
    }

    public string BuildCalibrationIntensitySummary()
    {
        return "Default intensity level is Level " +
                Mathf.Clamp(CalibrationIntensityLevel, 1, 4).ToString(CultureInfo.InvariantCulture) +
                ".";
    }

    public void RecordCalibrationCompleted()
    {
        RecordCalibrationCompleted(DateTime.UtcNow);
    }

    /// <summary>
    /// A default DateTime is replaced by the current time. ToUniversalTime converts a value of
    /// Unspecified kind as if it were local time.
    /// </summary>
    public void RecordCalibrationCompleted(DateTime completedUtc)
    {
        if (completedUtc == default(DateTime))
        {
            completedUtc = DateTime.UtcNow;
        }

        DateTime utc = completedUtc.ToUniversalTime();
        LastCalibrationUtcTicks = utc.Ticks;
        SaveAndNotify();
    }

    /// <summary>
    /// Zero or negative ticks mean no calibration was recorded. The date is shown in the local time
    /// zone using InvariantCulture, so it has a full English month name, the day and a four-digit
    /// year.
    /// </summary>
    public string BuildLastCalibrationSummary()
    {
        if (LastCalibrationUtcTicks <= 0L)
        {
            return "Last full calibration: not recorded";
        }

        try
        {
            DateTime localTime = new DateTime(LastCalibrationUtcTicks, DateTimeKind.Utc).ToLocalTime();
            return "Last full calibration: " + localTime.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "Last full calibration: not recorded";
        }
    }

    /// <summary>
    /// Plain setters like this one persist through SaveAndNotify and then report the change.
    /// PreferenceChangedDetailed is skipped when the value did not change, but PreferencesChanged
    /// still fires.
    /// </summary>
    public void SetAutomaticAppUpdatesEnabled(bool enabled)
    {
        bool oldValue = AutomaticAppUpdatesEnabled;
        AutomaticAppUpdatesEnabled = enabled;
        SaveAndNotify();
        NotifyPreferenceChanged("automatic_app_updates_enabled", "app", oldValue, AutomaticAppUpdatesEnabled);
    }

    public void SetAnalyticsEnabled(bool enabled)
    {
        bool oldValue = AnalyticsEnabled;
        AnalyticsEnabled = enabled;
        SaveAndNotify();
        NotifyPreferenceChanged("analytics_enabled", "privacy", oldValue, AnalyticsEnabled);
    }

    public void SetCrashReportsEnabled(bool enabled)
    {
        bool oldValue = CrashReportsEnabled;
        CrashReportsEnabled = enabled;
        SaveAndNotify();
        NotifyPreferenceChanged("crash_reports_enabled", "privacy", oldValue, CrashReportsEnabled);
    }

    /// <summary>
    /// On Android, iOS and macOS players, turning notifications on first asks NotificationsManager
    /// to request permission. If no grant was stored before that request, the call returns without
    /// changing any preference. Otherwise, and on other platforms or when turning off, all
    /// categories take the new value, are saved, and are pushed to the external subscription.
    /// </summary>
    public void SetNotificationsEnabled(bool enabled)
    {
        if (enabled && IsExternalNotificationPlatform())
        {
            bool hadStoredNotificationGrant = NotificationsManager.GetStoredNotificationsGranted();
            NotificationsManager manager = NotificationsManager.instance;
            if (manager != null)
            {
                manager.RequestNotificationsFromPreferences();
            }
            else
            {
                Debug.LogWarning("[QuariraPreferencesService] Cannot enable external notifications because NotificationsManager is unavailable.");
            }
            if (!hadStoredNotificationGrant)
            {
                return;
            }
        }

        bool oldValue = NotificationsEnabled;
        // Sets the master switch and all five categories together, so individual category choices
        // are replaced in both directions.
        SetAllNotificationCategories(enabled);
        SaveAndNotify();
        NotifyPreferenceChanged("notifications_enabled", "notification", oldValue, NotificationsEnabled);
        NotificationsManager.SyncExternalNotificationSubscriptionFromPreferences();
    }

    private static bool IsExternalNotificationPlatform()
    {
        return Application.platform == RuntimePlatform.Android ||
               Application.platform == RuntimePlatform.IPhonePlayer ||
               Application.platform == RuntimePlatform.OSXPlayer;
    }

    /// <summary>
    /// Aligns preferences with an OS permission result. A denial turns everything off. A grant
    /// turns everything on when the caller asks for it or when no category key was ever stored;
    /// otherwise it keeps the stored categories and only recomputes the master switch. Preferences
    /// are saved only on change, but the external subscription is synced every time.
    /// </summary>
    public void SyncNotificationPermissionPreference(bool granted, bool enableAppNotificationsWhenGranted = false)
    {
        bool changed = false;
        if (!granted)
        {
            changed = SetAllNotificationCategories(false);
        }
        else
        {
            bool hasStoredPreference = HasStoredNotificationCategoryPreference();
            if (enableAppNotificationsWhenGranted || !hasStoredPreference)
            {
                changed = SetAllNotificationCategories(true);
            }
            else
            {
                bool oldValue = NotificationsEnabled;
                UpdateNotificationsAggregate();
                changed = oldValue != NotificationsEnabled;
            }
        }

        if (changed)
        {
            SaveAndNotify();
        }
        NotificationsManager.SyncExternalNotificationSubscriptionFromPreferences();
    }

    /// <summary>
    /// Category setters change one flag, recompute the master switch as the OR of all five,
    /// persist, report and sync the external subscription. Turning off the last enabled category
    /// therefore also turns the master switch off.
    /// </summary>
    public void SetLowBatteryNotificationsEnabled(bool enabled)
    {
        bool oldValue = LowBatteryNotificationsEnabled;
        LowBatteryNotificationsEnabled = enabled;
        UpdateNotificationsAggregate();
        SaveAndNotify();
        NotifyPreferenceChanged("low_battery_notifications_enabled", "notification", oldValue, LowBatteryNotificationsEnabled);
        NotificationsManager.SyncExternalNotificationSubscriptionFromPreferences();
    }

    public void SetScentEmptyOrExpiredNotificationsEnabled(bool enabled)
    {
        bool oldValue = ScentEmptyOrExpiredNotificationsEnabled;
        ScentEmptyOrExpiredNotificationsEnabled = enabled;
        UpdateNotificationsAggregate();
        SaveAndNotify();
        NotifyPreferenceChanged("scent_empty_or_expired_notifications_enabled", "notification", oldValue, ScentEmptyOrExpiredNotificationsEnabled);
        NotificationsManager.SyncExternalNotificationSubscriptionFromPreferences();
    }

    public void SetUpdateAvailableNotificationsEnabled(bool enabled)
    {
        bool oldValue = UpdateAvailableNotificationsEnabled;
        UpdateAvailableNotificationsEnabled = enabled;
        UpdateNotificationsAggregate();
        SaveAndNotify();
        NotifyPreferenceChanged("update_available_notifications_enabled", "notification", oldValue, UpdateAvailableNotificationsEnabled);
        NotificationsManager.SyncExternalNotificationSubscriptionFromPreferences();
    }

    public void SetProductNewsNotificationsEnabled(bool enabled)
    {
        bool oldValue = ProductNewsNotificationsEnabled;
        ProductNewsNotificationsEnabled = enabled;
        UpdateNotificationsAggregate();
        SaveAndNotify();
        NotifyPreferenceChanged("product_news_notifications_enabled", "notification", oldValue, ProductNewsNotificationsEnabled);
        NotificationsManager.SyncExternalNotificationSubscriptionFromPreferences();
    }

    public void SetContentExperiencesNotificationsEnabled(bool enabled)
    {
        bool oldValue = ContentExperiencesNotificationsEnabled;
        ContentExperiencesNotificationsEnabled = enabled;
        UpdateNotificationsAggregate();
        SaveAndNotify();
        NotifyPreferenceChanged("content_experiences_notifications_enabled", "notification", oldValue, ContentExperiencesNotificationsEnabled);
        NotificationsManager.SyncExternalNotificationSubscriptionFromPreferences();
    }

    /// <summary>
    /// Writes all three device-update categories. Unlike the single-category setters, nothing is
    /// saved, reported or synced when all three already held the requested value.
    /// </summary>
    public void SetProductDeviceUpdatesNotificationsEnabled(bool enabled)
    {
        bool oldValue = ProductDeviceUpdatesNotificationsEnabled;
        bool changed = LowBatteryNotificationsEnabled != enabled
            || ScentEmptyOrExpiredNotificationsEnabled != enabled
            || UpdateAvailableNotificationsEnabled != enabled;
        LowBatteryNotificationsEnabled = enabled;
        ScentEmptyOrExpiredNotificationsEnabled = enabled;
        UpdateAvailableNotificationsEnabled = enabled;
        UpdateNotificationsAggregate();
        if (changed)
        {
            SaveAndNotify();
            NotifyPreferenceChanged("product_device_updates_notifications_enabled", "notification", oldValue, ProductDeviceUpdatesNotificationsEnabled);
            NotificationsManager.SyncExternalNotificationSubscriptionFromPreferences();
        }
    }

    /// <summary>
    /// The news-and-promotions group is backed only by the ProductNews category.
    /// </summary>
    public void SetNewsPromotionsNotificationsEnabled(bool enabled)
    {
        SetProductNewsNotificationsEnabled(enabled);
    }

    /// <summary>
    /// Master and any undefined value fall to the default branch and return the aggregate.
    /// </summary>
    public bool IsNotificationPreferenceGroupEnabled(QuariraNotificationPreferenceGroup group)
    {
        switch (group)
        {
            default:
                return NotificationsEnabled;
            case QuariraNotificationPreferenceGroup.ProductDeviceUpdates:
                return ProductDeviceUpdatesNotificationsEnabled;
            case QuariraNotificationPreferenceGroup.ContentExperiences:
                return ContentExperiencesNotificationsEnabled;
            case QuariraNotificationPreferenceGroup.NewsPromotions:
                return NewsPromotionsNotificationsEnabled;
        }
    }

    /// <summary>
    /// Master has no case here, so asking for the Master group does nothing;
    /// SetNotificationsEnabled is the method that changes every category at once.
    /// </summary>
    public void SetNotificationPreferenceGroupEnabled(QuariraNotificationPreferenceGroup group, bool enabled)
    {
        switch (group)
        {
            case QuariraNotificationPreferenceGroup.ProductDeviceUpdates:
                SetProductDeviceUpdatesNotificationsEnabled(enabled);
                break;
            case QuariraNotificationPreferenceGroup.ContentExperiences:
                SetContentExperiencesNotificationsEnabled(enabled);
                break;
            case QuariraNotificationPreferenceGroup.NewsPromotions:
                SetNewsPromotionsNotificationsEnabled(enabled);
                break;
        }
    }

    public bool IsNotificationCategoryEnabled(QuariraNotificationCategory category)
    {
        switch (category)
        {
            default:
                return NotificationsEnabled;
            case QuariraNotificationCategory.LowBattery:
                return LowBatteryNotificationsEnabled;
            case QuariraNotificationCategory.ScentEmptyOrExpired:
                return ScentEmptyOrExpiredNotificationsEnabled;
            case QuariraNotificationCategory.UpdateAvailable:
                return UpdateAvailableNotificationsEnabled;
            case QuariraNotificationCategory.ProductNews:
                return ProductNewsNotificationsEnabled;
            case QuariraNotificationCategory.ContentExperiences:
                return ContentExperiencesNotificationsEnabled;
        }
    }

    /// <summary>
    /// The Nearby permission gates BLE. Turning it on resets and queues a reconnect, as enabling
    /// auto-reconnect does. Turning it off stops a BLE scan, or a BLE connect that has not
    /// finished.
    /// </summary>
    public void SetNearbyPermissionEnabled(bool enabled)
    {
        bool oldValue = NearbyPermissionEnabled;
        NearbyPermissionEnabled = enabled;
        if (enabled)
        {
            autoReconnectSuppressedForCurrentSession = false;
            autoReconnectAttemptedThisSession = false;
            autoReconnectRetryAttempts = 0;
            QueueAutoReconnectIfPossible();
        }
        else
        {
            autoReconnectNotBeforeRealtime = -1f;
            autoReconnectRetryAttempts = 0;
            StopBleReconnectAttemptForDisabledAutoReconnect();
        }
        SaveAndNotify();
        NotifyPreferenceChanged("nearby_permission_enabled", "connection", oldValue, NearbyPermissionEnabled);
    }

    public void SetCameraPermissionEnabled(bool enabled)
    {
        bool oldValue = CameraPermissionEnabled;
        CameraPermissionEnabled = enabled;
        SaveAndNotify();
        NotifyPreferenceChanged("camera_permission_enabled", "privacy", oldValue, CameraPermissionEnabled);
    }

    /// <summary>
    /// Undefined values are stored as MatchSystem.
    /// </summary>
    public void SetAppColorScheme(QuariraAppColorScheme scheme)
    {
        QuariraAppColorScheme oldValue = AppColorScheme;
        AppColorScheme = NormalizeAppColorScheme(scheme);
        SaveAndNotify();
        NotifyPreferenceChanged("app_color_scheme", "appearance", oldValue, AppColorScheme);
    }

    public string BuildAppColorSchemeSummary()
    {
        switch (AppColorScheme)
        {
            case QuariraAppColorScheme.Light:
                return "Light";
            case QuariraAppColorScheme.Dark:
                return "Dark";
            default:
                return "Match system";
        }
    }

    /// <summary>
    /// Static readers that work without an instance. They read PlayerPrefs directly and return the
    /// fallback when the key was never written.
    /// </summary>
    public static bool GetStoredNotificationsEnabledOrDefault(bool fallback = true)
    {
        return PlayerPrefs.HasKey(NotificationsEnabledKey) ? PlayerPrefs.GetInt(NotificationsEnabledKey, fallback ? 1 : 0) == 1 : fallback;
    }

    public static bool GetStoredAnalyticsEnabledOrDefault(bool fallback = true)
    {
        return PlayerPrefs.HasKey(AnalyticsEnabledKey) ? PlayerPrefs.GetInt(AnalyticsEnabledKey, fallback ? 1 : 0) == 1 : fallback;
    }

    /// <summary>
    /// Master, or any category without a key, reads the master key instead.
    /// </summary>
    public static bool GetStoredNotificationCategoryEnabledOrDefault(QuariraNotificationCategory category, bool fallback = true)
    {
        string key = GetNotificationCategoryKey(category);
        return string.IsNullOrEmpty(key) ? GetStoredNotificationsEnabledOrDefault(fallback) : ReadBool(key, fallback);
    }

    /// <summary>
    /// Mirrors the derived group properties from storage. ProductDeviceUpdates is true when any of
    /// its three keys reads true, and absent keys count as the fallback.
    /// </summary>
    public static bool GetStoredNotificationPreferenceGroupEnabledOrDefault(
        QuariraNotificationPreferenceGroup group,
        bool fallback = true)
    {
        switch (group)
        {
            default:
                return GetStoredNotificationsEnabledOrDefault(fallback);
            case QuariraNotificationPreferenceGroup.ProductDeviceUpdates:
                return ReadBool(LowBatteryNotificationsEnabledKey, fallback) ||
                       ReadBool(ScentEmptyOrExpiredNotificationsEnabledKey, fallback) ||
                       ReadBool(UpdateAvailableNotificationsEnabledKey, fallback);
            case QuariraNotificationPreferenceGroup.ContentExperiences:
                return ReadBool(ContentExperiencesNotificationsEnabledKey, fallback);
            case QuariraNotificationPreferenceGroup.NewsPromotions:
                return ReadBool(ProductNewsNotificationsEnabledKey, fallback);
        }
    }

    /// <summary>
    /// Clears the saved BLE device, serial port and last-connected time and drops a queued
    /// reconnect time. Transport preferences are kept, so with Serial preferred
    /// HasAutoReconnectTarget still returns true, because a serial target needs no saved port.
    /// </summary>
    public void ForgetSavedDevice()
    {
        LastBleDeviceId = string.Empty;
        LastBleDeviceName = string.Empty;
        LastSerialPort = string.Empty;
        LastConnectedUtcTicks = 0L;
        autoReconnectNotBeforeRealtime = -1f;
        autoReconnectRetryAttempts = 0;
        SaveAndNotify();
    }

    public bool HasSavedConnection()
    {
        return HasSavedBleDevice() || !string.IsNullOrWhiteSpace(LastSerialPort);
    }

    /// <summary>
    /// Called when onboarding finishes a connection. LastUsed or Manual is resolved from the live
    /// connection: Serial if ConnectionManager is in the serial state, BLE otherwise. Onboarding
    /// then forces auto-reconnect on, derives Bluetooth from the transport, captures the connected
    /// device, resets session reconnect state, and saves once before reporting both changes with
    /// the onboarding surface.
    /// </summary>
    public void RecordOnboardingConnectionPreference(QuariraPreferredTransport transport)
    {
        bool oldValue = OnboardingComplete;
        QuariraPreferredTransport oldTransport = PreferredTransport;
        QuariraPreferredTransport resolvedTransport = NormalizePreferredTransport(transport);

        if (resolvedTransport == QuariraPreferredTransport.LastUsed || resolvedTransport == QuariraPreferredTransport.Manual)
        {
            SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
            if (manager != null && manager.deviceState == SELDEREX.API.DeviceState.Serial && IsSerialTransportSupported())
            {
                resolvedTransport = QuariraPreferredTransport.Serial;
            }
            else
            {
                resolvedTransport = QuariraPreferredTransport.BLE;
            }
        }

        OnboardingComplete = true;
        PreferredTransport = resolvedTransport;
        LastTransport = resolvedTransport == QuariraPreferredTransport.Serial
            ? QuariraPreferredTransport.Serial
            : QuariraPreferredTransport.BLE;
        BluetoothEnabled = resolvedTransport != QuariraPreferredTransport.Serial;
        AutoReconnectEnabled = true;
        // Passing false skips the inner save, so this method saves and notifies only once below.
        SaveConnectedDeviceFromCurrentConnection(false);
        autoReconnectSuppressedForCurrentSession = false;
        autoReconnectAttemptedThisSession = false;
        autoReconnectRetryAttempts = 0;
        SaveAndNotify();
        NotifyPreferenceChanged("onboarding_complete", "onboarding", oldValue, OnboardingComplete, "onboarding");
        NotifyPreferenceChanged("preferred_transport", "connection", oldTransport, PreferredTransport, "onboarding");
    }

    /// <summary>
    /// Does nothing when onboarding is already complete, so repeated calls raise no events.
    /// </summary>
    public void MarkOnboardingComplete()
    {
        if (OnboardingComplete)
        {
            return;
        }

        OnboardingComplete = true;
        SaveAndNotify();
        NotifyPreferenceChanged("onboarding_complete", "onboarding", false, true, "onboarding");
    }

    /// <summary>
    /// Returns true unconditionally.
    /// </summary>
    public bool IsSerialTransportSupported()
    {
        return true;
    }

    public void SaveConnectedDeviceFromCurrentConnection()
    {
        SaveConnectedDeviceFromCurrentConnection(true);
    }

    /// <summary>
    /// Captures identifiers from the live connection. Serial saves the active device id, or the
    /// device name when the id is null; native BLE saves both id and name. A connection that is
    /// neither still updates LastConnectedUtcTicks without touching saved identifiers. With notify
    /// false, saving is left to the caller.
    /// </summary>
    private void SaveConnectedDeviceFromCurrentConnection(bool notify)
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return;
        }

        if (manager.deviceState == SELDEREX.API.DeviceState.Serial)
        {
            LastTransport = QuariraPreferredTransport.Serial;
            LastSerialPort = CleanSavedString(manager.GetActiveDeviceId() ?? manager.GetDeviceName());
        }
        else if (IsNativeBleConnection(manager))
        {
            LastTransport = QuariraPreferredTransport.BLE;
            LastBleDeviceId = CleanSavedString(manager.GetActiveDeviceId());
            LastBleDeviceName = CleanSavedString(manager.GetDeviceName());
        }

        LastConnectedUtcTicks = DateTime.UtcNow.Ticks;
        if (notify)
        {
            SaveAndNotify();
        }
    }

    /// <summary>
    /// Stores a display name for the saved BLE device, trimmed and cut to its first 6 characters,
    /// so "  ABCDEFGH " becomes "ABCDEF". The name is ignored while connected over anything but
    /// native BLE, or while disconnected unless the last transport was BLE. An identical name
    /// causes no save.
    /// </summary>
    public void SaveConnectedBleDeviceName(string deviceName)
    {
        string cleanName = CleanSavedDeviceDisplayName(deviceName);
        if (string.IsNullOrEmpty(cleanName))
        {
            return;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        bool connected = manager != null && manager.isConnected;
        if (connected && !IsNativeBleConnection(manager))
        {
            return;
        }

        bool nativeBleConnected = connected && IsNativeBleConnection(manager);
        if (!nativeBleConnected && LastTransport != QuariraPreferredTransport.BLE)
        {
            return;
        }

        if (string.Equals(LastBleDeviceName, cleanName, StringComparison.Ordinal))
        {
            return;
        }

        LastBleDeviceName = cleanName;
        if (nativeBleConnected)
        {
            LastTransport = QuariraPreferredTransport.BLE;
        }
        SaveAndNotify();
    }

    /// <summary>
    /// Decides whether a background reconnect has something to connect to. Manual or disabled
    /// auto-reconnect has none, and a preference that resolves to BLE also needs Bluetooth and
    /// Nearby on. A Serial preference needs nothing saved, BLE needs a saved id or name, and
    /// LastUsed checks the serial port or the BLE device according to LastTransport.
    /// </summary>
    public bool HasAutoReconnectTarget()
    {
        if (!AutoReconnectEnabled || PreferredTransport == QuariraPreferredTransport.Manual)
        {
            return false;
        }

        if (ResolvePreferredDeviceState() == SELDEREX.API.DeviceState.BLE && (!BluetoothEnabled || !NearbyPermissionEnabled))
        {
            return false;
        }

        if (PreferredTransport == QuariraPreferredTransport.Serial)
        {
            return true;
        }

        if (PreferredTransport == QuariraPreferredTransport.BLE)
        {
            return HasSavedBleDevice();
        }

        if (PreferredTransport == QuariraPreferredTransport.LastUsed)
        {
            if (LastTransport == QuariraPreferredTransport.Serial)
            {
                return !string.IsNullOrWhiteSpace(LastSerialPort);
            }
            return HasSavedBleDevice();
        }

        return false;
    }

    /// <summary>
    /// Sends read requests for every setting the firmware can report; firmware below 3.2.0 is
    /// skipped with a log. Channel-volume firmware gets one request per channel, 16 in all.
    /// 3.2.x–3.3.x firmware gets the legacy master volume request and one muting request. LED mode,
    /// LED brightness and sleep timeout are requested on every supported firmware.
    /// </summary>
    public void RequestDeviceSettingsFromConnectedDevice()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return;
        }

        if (!DeviceSupportsSettingsReadback())
        {
            Debug.Log("[QuariraPreferencesService] Skipping device settings readback; firmware '" +
                      (DeviceStatus.instance != null ? DeviceStatus.instance.firmwareVersion : "unknown") +
                      "' predates readback support (" + DeviceSettingsReadbackMinFirmwareVersion + ").");
            return;
        }

        if (DeviceSupportsLegacyMasterVolume())
        {
            QuariraAppDeviceSettingsProtocol.RequestLegacyMasterVolume(manager);
        }
        if (DeviceSupportsChannelVolume())
        {
            for (int channel = 0; channel < 16; channel++)
            {
                QuariraAppDeviceSettingsProtocol.RequestChannelVolume(manager, channel);
            }
        }
        else if (DeviceSupportsLegacyChannelMuting())
        {
            QuariraAppDeviceSettingsProtocol.RequestChannelMuting(manager);
        }
        QuariraAppDeviceSettingsProtocol.RequestLedMode(manager);
        QuariraAppDeviceSettingsProtocol.RequestLedBrightness(manager);
        QuariraAppDeviceSettingsProtocol.RequestSleepTimeout(manager);
    }

    /// <summary>
    /// Coroutine that finds the connected firmware version and asks IONUploadManager whether a
    /// newer release exists, passing a QuariraFirmwareCheckResult to onComplete. With the debug
    /// simulation on, it waits a simulated delay and reports an available update without running
    /// the real check.
    /// </summary>
    public IEnumerator CheckFirmwareUpdateStatus(float firmwareVersionReadTimeoutSeconds, Action<QuariraFirmwareCheckResult> onComplete)
    {
        if (QuariraAppDebugSettings.IsFirmwareUpdateFlowSimulationEnabled)
        {
            QuariraAppDebugSettings.LogSimulation("preferences", "check");
            yield return QuariraAppDebugSettings.WaitForSimulatedPhase(QuariraAppDebugSettings.CheckDelaySeconds);
            string simulatedDeviceVersion = DeviceStatus.instance != null
                ? DeviceStatus.instance.firmwareVersion
                : string.Empty;
            onComplete?.Invoke(QuariraFirmwareCheckResult.ForStatus(
                QuariraFirmwareCheckStatus.UpdateAvailable,
                simulatedDeviceVersion,
                string.Empty,
                QuariraAppDebugSettings.CreateSimulatedReleaseMetadata()));
            yield break;
        }

        string deviceFirmwareVersion = string.Empty;
        bool hasUpdate = false;
        bool finished = false;
        string error = string.Empty;
        IONUploadManager.FirmwareReleaseMetadata latestRelease = null;
        yield return StartCoroutine(WaitForConnectedDeviceFirmwareVersion(firmwareVersionReadTimeoutSeconds, result => deviceFirmwareVersion = result));
        // Every non-simulated result goes through here, so it is reported to the local
        // notification manager before onComplete runs; the simulated path above calls onComplete
        // directly.
        void CompleteFirmwareCheck(QuariraFirmwareCheckResult result)
        {
            QuariraLocalNotificationManager.ReportFirmwareCheckResult(result, "preferences");
            onComplete?.Invoke(result);
        }

        if (!IsValidFirmwareVersion(deviceFirmwareVersion))
        {
            // With no usable version, a live connection maps to DeviceNotConnected and no
            // connection maps to DeviceOffline.
            bool hasLiveConnection = SELDEREX.ConnectionManager.instance != null && SELDEREX.ConnectionManager.instance.isConnected;
            CompleteFirmwareCheck(QuariraFirmwareCheckResult.ForStatus(
                hasLiveConnection ? QuariraFirmwareCheckStatus.DeviceNotConnected : QuariraFirmwareCheckStatus.DeviceOffline,
                deviceFirmwareVersion));
            yield break;
        }

        IONUploadManager manager = ResolveFirmwareUploadManager();
        if (manager == null)
        {
            CompleteFirmwareCheck(QuariraFirmwareCheckResult.ForStatus(
                QuariraFirmwareCheckStatus.ServiceUnavailable,
                deviceFirmwareVersion,
                "Firmware update services are not available in this scene."));
            yield break;
        }

        // The success callback sets hasUpdate and the error callback sets error; either one marks
        // finished. latestRelease may be filled alongside either.
        yield return StartCoroutine(manager.CheckLatestFirmwareUpdate(
            version =>
            {
                hasUpdate = version;
                finished = true;
            },
            message =>
            {
                error = message;
                finished = true;
            },
            release => latestRelease = release,
            false));

        // If finished is still false, the check coroutine ended without calling either callback,
        // and this is reported as Failed.
        if (!finished || !string.IsNullOrEmpty(error))
        {
            CompleteFirmwareCheck(QuariraFirmwareCheckResult.ForStatus(
                QuariraFirmwareCheckStatus.Failed,
                deviceFirmwareVersion,
                string.IsNullOrEmpty(error) ? "Firmware update check did not complete." : error,
                latestRelease));
        }
        else
        {
            CompleteFirmwareCheck(QuariraFirmwareCheckResult.ForStatus(
                hasUpdate ? QuariraFirmwareCheckStatus.UpdateAvailable : QuariraFirmwareCheckStatus.UpToDate,
                deviceFirmwareVersion,
                string.Empty,
                latestRelease));
        }
    }

    /// <summary>
    /// Resolves firmware through QuariraDeviceMetadataResolver with the given timeout, falling back
    /// to DeviceStatus when the resolver gives no result. onComplete receives the version, or an
    /// empty string when nothing is connected or the version is invalid.
    /// </summary>
    public IEnumerator WaitForConnectedDeviceFirmwareVersion(float timeoutSeconds, Action<string> onComplete)
    {
        DeviceStatus status = DeviceStatus.instance;
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (status == null || manager == null || !manager.isConnected)
        {
            onComplete?.Invoke(string.Empty);
            yield break;
        }

        QuariraDeviceMetadataResult metadataResult = null;
        yield return StartCoroutine(QuariraDeviceMetadataResolver.ResolveCriticalMetadata(
            "preferences_firmware_check",
            timeoutSeconds,
            true,
            false,
            false,
            true,
            resolved => metadataResult = resolved));

        string firmwareVersion = metadataResult != null ? metadataResult.FirmwareVersion : status.firmwareVersion;
        onComplete?.Invoke(IsValidFirmwareVersion(firmwareVersion) ? firmwareVersion : string.Empty);
    }

    /// <summary>
    /// Rejects null, blank and the literal "ERROR" in any letter case. Other text passes even if
    /// System.Version cannot parse it.
    /// </summary>
    public static bool IsValidFirmwareVersion(string firmwareVersion)
    {
        return !string.IsNullOrWhiteSpace(firmwareVersion) &&
               !string.Equals(firmwareVersion, "ERROR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Feature gates by firmware version; each is false when no parseable version is bound to the
    /// current connection. For example, "3.3.1" supports readback, legacy muting and legacy master
    /// volume but not channel volume, while "3.4.0" supports readback and channel volume only.
    /// </summary>
    public static bool DeviceSupportsSettingsReadback()
    {
        return TryGetConnectedFirmwareVersion(out Version parsed) &&
               parsed >= DeviceSettingsReadbackMinFirmwareVersion;
    }

    public static bool DeviceSupportsChannelVolume()
    {
        return TryGetConnectedFirmwareVersion(out Version parsed) &&
               parsed >= DeviceChannelVolumeMinFirmwareVersion;
    }

    public static bool DeviceSupportsLegacyChannelMuting()
    {
        return TryGetConnectedFirmwareVersion(out Version parsed) &&
               parsed >= DeviceSettingsReadbackMinFirmwareVersion &&
               parsed < DeviceChannelVolumeMinFirmwareVersion;
    }

    public static bool DeviceSupportsLegacyMasterVolume()
    {
        return TryGetConnectedFirmwareVersion(out Version parsed) &&
               parsed >= DeviceSettingsReadbackMinFirmwareVersion &&
               parsed < DeviceChannelVolumeMinFirmwareVersion;
    }

    /// <summary>
    /// DeviceStatus counts only when it is bound to the current connection session, so a version
    /// left from an earlier connection is ignored. The string is trimmed and then parsed by
    /// System.Version; text such as "v3.4.0" fails to parse and turns every firmware feature off.
    /// </summary>
    private static bool TryGetConnectedFirmwareVersion(out Version parsed)
    {
        parsed = null;
        DeviceStatus status = DeviceStatus.instance;
        if (status == null || !status.IsBoundToCurrentConnectionSession)
        {
            return false;
        }

        string firmware = status.firmwareVersion;
        return IsValidFirmwareVersion(firmware) &&
               Version.TryParse(firmware.Trim(), out parsed);
    }

    /// <summary>
    /// Prefers the Singleton instance and otherwise searches the scene, including inactive objects.
    /// </summary>
    private static IONUploadManager ResolveFirmwareUploadManager()
    {
        IONUploadManager manager = Singleton<IONUploadManager>.Instance;
        if (manager != null)
        {
            return manager;
        }

        return FindFirstObjectByType<IONUploadManager>(FindObjectsInactive.Include);
    }

    /// <summary>
    /// Forgets everything read from the device, including pending channel-volume writes.
    /// DeviceSettingsChanged fires only when notify is true and there was something to clear.
    /// </summary>
    public void ClearDeviceSettingsCache(bool notify = true)
    {
        bool hadCache = HasAnyDeviceSettingsCache() || DeviceSettingsLastSyncedUtcTicks != 0L;
        HasDeviceLedMode = false;
        DeviceLedDarkMode = false;
        HasDeviceLedBrightnessPercent = false;
        DeviceLedBrightnessPercent = 0;
        HasDeviceSleepTimeoutMinutes = false;
        DeviceSleepTimeoutMinutes = 0;
        HasDeviceLegacyMasterVolumePercent = false;
        DeviceLegacyMasterVolumePercent = 0;
        HasDeviceChannelMuting = false;
        deviceChannelMuting = null;
        HasDeviceChannelVolumes = false;
        deviceChannelVolumes = null;
        deviceChannelVolumeKnown = null;
        desiredDeviceChannelVolumes = null;
        deviceChannelVolumeApplyPending = null;
        deviceChannelVolumeRetryCounts = null;
        DeviceSettingsLastSyncedUtcTicks = 0L;
        if (hadCache && notify)
        {
            DeviceSettingsChanged?.Invoke();
        }
    }

    public bool HasAnyDeviceSettingsCache()
    {
        return HasDeviceLedMode ||
               HasDeviceLedBrightnessPercent ||
               HasDeviceSleepTimeoutMinutes ||
               HasDeviceLegacyMasterVolumePercent ||
               HasDeviceChannelMuting ||
               HasDeviceChannelVolumes;
    }

    /// <summary>
    /// Snapshots return copies so callers cannot change the cache. Null means no reply has arrived
    /// yet on this connection.
    /// </summary>
    public bool[] GetDeviceChannelMutingSnapshot()
    {
        if (!HasDeviceChannelMuting || deviceChannelMuting == null)
        {
            return null;
        }

        bool[] copy = new bool[deviceChannelMuting.Length];
        Array.Copy(deviceChannelMuting, copy, deviceChannelMuting.Length);
        return copy;
    }

    public byte[] GetDeviceChannelVolumeSnapshot()
    {
        if (!HasDeviceChannelVolumes || deviceChannelVolumes == null)
        {
            return null;
        }

        byte[] copy = new byte[deviceChannelVolumes.Length];
        Array.Copy(deviceChannelVolumes, copy, deviceChannelVolumes.Length);
        return copy;
    }

    /// <summary>
    /// Negative indexes are clamped to 0, so -2 and 0 share a key. Channel 3 gives the prefix
    /// followed by "3".
    /// </summary>
    public static string BuildScentLabChannelIntensityPreferenceKey(int channelIndex)
    {
        return ScentLabChannelIntensityLevelKeyPrefix + Mathf.Max(0, channelIndex).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Out-of-range indexes return the clamped fallback without reading PlayerPrefs. Stored values
    /// are clamped to 1–4 as well.
    /// </summary>
    public int GetSavedScentLabChannelIntensityLevel(int channelIndex, int fallbackLevel = 4)
    {
        if (channelIndex < 0 || channelIndex >= 16)
        {
            return Mathf.Clamp(fallbackLevel, 1, 4);
        }

        return Mathf.Clamp(
            PlayerPrefs.GetInt(BuildScentLabChannelIntensityPreferenceKey(channelIndex), Mathf.Clamp(fallbackLevel, 1, 4)),
            1,
            4);
    }

    /// <summary>
    /// Reports a channel's level on channel-volume firmware. A pending write with a non-zero volume
    /// wins, because it is the value just sent. Otherwise a known non-zero device volume is
    /// converted. Zero volume means the scent is off, so the method returns false and level stays
    /// 4.
    /// </summary>
    public bool TryGetCurrentScentLabChannelIntensityLevel(int channelIndex, out int level)
    {
        level = 4;
        if (DeviceSupportsChannelVolume() &&
            channelIndex >= 0 &&
            channelIndex < 16 &&
            desiredDeviceChannelVolumes != null &&
            deviceChannelVolumeApplyPending != null &&
            deviceChannelVolumeApplyPending[channelIndex] &&
            desiredDeviceChannelVolumes[channelIndex] > 0)
        {
            level = QuariraAppDeviceSettingsProtocol.GetIntensityLevelForChannelVolume(desiredDeviceChannelVolumes[channelIndex]);
            return true;
        }

        if (!DeviceSupportsChannelVolume() ||
            channelIndex < 0 ||
            channelIndex >= 16 ||
            deviceChannelVolumes == null ||
            deviceChannelVolumeKnown == null ||
            !deviceChannelVolumeKnown[channelIndex] ||
            deviceChannelVolumes[channelIndex] == 0)
        {
            return false;
        }

        level = QuariraAppDeviceSettingsProtocol.GetIntensityLevelForChannelVolume(deviceChannelVolumes[channelIndex]);
        return true;
    }

    public bool IsDeviceChannelVolumeApplyPending(int channelIndex)
    {
        return channelIndex >= 0 &&
               channelIndex < 16 &&
               deviceChannelVolumeApplyPending != null &&
               deviceChannelVolumeApplyPending[channelIndex];
    }

    /// <summary>
    /// Saves the channel's level at once. It is sent only on channel-volume firmware, while
    /// connected, and when the scent is enabled; on older firmware the level is only stored.
    /// </summary>
    public void SetScentLabChannelIntensityLevel(string scentName, int channelIndex, int level)
    {
        if (channelIndex < 0 || channelIndex >= 16)
        {
            return;
        }

        int clampedLevel = Mathf.Clamp(level, 1, 4);
        PlayerPrefs.SetInt(BuildScentLabChannelIntensityPreferenceKey(channelIndex), clampedLevel);
        PlayerPrefs.Save();

        if (!DeviceSupportsChannelVolume() || !ScentLabScentCardController.IsScentEnabled(scentName))
        {
            return;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager != null && manager.isConnected)
        {
            byte volume = QuariraAppDeviceSettingsProtocol.GetCalibrationChannelVolume(clampedLevel);
            if (QuariraAppDeviceSettingsProtocol.SetChannelVolume(manager, channelIndex, volume, true, false))
            {
                StoreQueuedDeviceChannelVolume(channelIndex, volume);
            }
        }
    }

    /// <summary>
    /// Turns one channel on or off on the connected device. On channel-volume firmware, off means
    /// volume 0 and on means the volume for the saved level. Enabled with restoreEnabledClamp false
    /// sends nothing and returns false, leaving the device volume as it is. Older firmware gets a
    /// plain enable flag.
    /// </summary>
    public bool ApplyScentLabChannelEnabledState(string scentName, int channelIndex, bool enabled, bool restoreEnabledClamp = true)
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected || channelIndex < 0 || channelIndex >= 16)
        {
            return false;
        }

        if (DeviceSupportsChannelVolume())
        {
            if (enabled && !restoreEnabledClamp)
            {
                return false;
            }

            int level = GetSavedScentLabChannelIntensityLevel(channelIndex, CalibrationIntensityLevel);
            byte volume = enabled ? QuariraAppDeviceSettingsProtocol.GetCalibrationChannelVolume(level) : (byte)0;
            bool sent = QuariraAppDeviceSettingsProtocol.SetChannelVolume(manager, channelIndex, volume, true, false);
            if (sent)
            {
                StoreQueuedDeviceChannelVolume(channelIndex, volume);
            }
            return sent;
        }

        return QuariraAppDeviceSettingsProtocol.SetChannelEnabled(manager, channelIndex, enabled, true);
    }

    public void ApplyPreferencesToConnectedDevice()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager != null && manager.isConnected)
        {
            ApplyDesiredDeviceSettings(manager);
        }
    }

    /// <summary>
    /// Pushes the desired device settings in this order: legacy master volume, LED, sleep timeout,
    /// channel output. With compareAgainstObserved, each write is skipped when the cache already
    /// shows the desired value; without it, everything is sent. Returns true when any write went
    /// out, which SynchronizeDeviceSettingsAfterConnect uses to decide on a second readback.
    /// </summary>
    private bool ApplyDesiredDeviceSettings(SELDEREX.ConnectionManager manager, bool sendIfConnected = true, bool compareAgainstObserved = true)
    {
        if (manager == null || !manager.isConnected)
        {
            return false;
        }

        bool sent = false;
        // On 3.2.x–3.3.x firmware the master volume is held at 100 %. An unknown or different
        // observed value triggers the reset.
        if (DeviceSupportsLegacyMasterVolume() &&
            (!compareAgainstObserved ||
             !HasDeviceLegacyMasterVolumePercent ||
             DeviceLegacyMasterVolumePercent != FullLedBrightnessPercent))
        {
            bool masterVolumeSent = QuariraAppDeviceSettingsProtocol.NormalizeLegacyMasterVolume(manager, sendIfConnected);
            sent = sent || masterVolumeSent;
            if (masterVolumeSent)
            {
                string observedValue = HasDeviceLegacyMasterVolumePercent
                    ? DeviceLegacyMasterVolumePercent.ToString(CultureInfo.InvariantCulture) + "%"
                    : "unknown";
                Debug.Log("[QuariraPreferencesService] Resetting legacy firmware master volume to 100%. observed=" + observedValue);
            }
        }

        // The call comes before "|| sent", so the LED write is attempted even when an earlier
        // write already set sent.
        sent = ApplyLedPreferencesToConnectionManager(manager, sendIfConnected, compareAgainstObserved) || sent;

        int desiredSleepTimeout = GetDesiredSleepTimeoutMinutesForDevice();
        if (!compareAgainstObserved || !HasDeviceSleepTimeoutMinutes || DeviceSleepTimeoutMinutes != desiredSleepTimeout)
        {
            sent = QuariraAppDeviceSettingsProtocol.SetSleepTimeoutMinutes(manager, desiredSleepTimeout, sendIfConnected) || sent;
        }

        sent = ApplySavedScentLabChannelOutputSettingsToConnectedDevice(sendIfConnected, compareAgainstObserved) || sent;
        return sent;
    }

    /// <summary>
    /// Sends LED mode when it differs from the observed mode or that mode is unknown. It then sends
    /// brightness, unless dark mode is on or the observed brightness is within 1 of the preference.
    /// When the mode write turns the LED on from dark or unknown, brightness goes through a 0.2 s
    /// coroutine and the method returns true at once.
    /// </summary>
    private bool ApplyLedPreferencesToConnectionManager(SELDEREX.ConnectionManager manager, bool sendIfConnected = true, bool compareAgainstObserved = true)
    {
        if (manager == null)
        {
            return false;
        }

        bool deviceWasDark = HasDeviceLedMode && DeviceLedDarkMode;
        bool ledModeNeedsSend = !compareAgainstObserved || !HasDeviceLedMode || DeviceLedDarkMode != LedDarkMode;
        bool sent = ledModeNeedsSend && QuariraAppDeviceSettingsProtocol.SetLedDarkMode(manager, LedDarkMode, sendIfConnected);
        if (LedDarkMode)
        {
            StopLedBrightnessApplyRoutine();
            return sent;
        }

        // Example: observed 99 with a preference of 100 counts as a match, so no brightness is
        // sent.
        if (compareAgainstObserved &&
            HasDeviceLedBrightnessPercent &&
            Mathf.Abs(DeviceLedBrightnessPercent - LedBrightnessPercent) <= 1)
        {
            StopLedBrightnessApplyRoutine();
            return sent;
        }

        // The delayed path needs an actual mode write in this call. A delayed brightness still
        // waiting also keeps later changes on the delayed path, so the newest value replaces the
        // pending one instead of being sent alongside it.
        bool queueAfterModeEnable = sendIfConnected &&
                                    manager.isConnected &&
                                    ledModeNeedsSend &&
                                    (deviceWasDark || !HasDeviceLedMode || ledBrightnessApplyRoutine != null);
        if (queueAfterModeEnable)
        {
            QueueLedBrightnessApplyAfterModeEnable(LedBrightnessPercent);
            return true;
        }

        StopLedBrightnessApplyRoutine();
        bool brightnessSent = QuariraAppDeviceSettingsProtocol.SetLedBrightnessPercent(manager, LedBrightnessPercent, sendIfConnected);
        return sent || brightnessSent;
    }

    private void QueueLedBrightnessApplyAfterModeEnable(int percent)
    {
        StopLedBrightnessApplyRoutine();
        ledBrightnessApplyRoutine = StartCoroutine(ApplyLedBrightnessAfterModeEnable(percent));
    }

    /// <summary>
    /// After the delay it checks the connection and dark mode again, so a switch to Off in the
    /// meantime sends no brightness.
    /// </summary>
    private IEnumerator ApplyLedBrightnessAfterModeEnable(int percent)
    {
        yield return new WaitForSecondsRealtime(LedBrightnessApplyAfterModeDelaySeconds);
        ledBrightnessApplyRoutine = null;

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected || LedDarkMode)
        {
            yield break;
        }

        QuariraAppDeviceSettingsProtocol.SetLedBrightnessPercent(manager, percent);
    }

    /// <summary>
    /// Restarts verification for the newest preset. Without sending or readback support, no check
    /// runs.
    /// </summary>
    private void QueueLedPresetReadbackVerification(QuariraLedPreset expectedPreset, bool sendIfConnected)
    {
        StopLedPresetVerificationRoutine();
        if (!sendIfConnected)
        {
            return;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected || !DeviceSupportsSettingsReadback())
        {
            return;
        }

        ledPresetVerificationRoutine = StartCoroutine(VerifyLedPresetAfterWrite(expectedPreset));
    }

    /// <summary>
    /// Up to two rounds: wait 1.5 s, request LED mode and brightness, wait 0.45 s, then compare the
    /// cache with the expected preset. A mismatch after the first round rewrites the LED settings
    /// and tries again, so the last check lands about 3.9 s after the write. The routine quits
    /// early if the connection drops or a different preset is now chosen.
    /// </summary>
    private IEnumerator VerifyLedPresetAfterWrite(QuariraLedPreset expectedPreset)
    {
        for (int attempt = 0; attempt < LedPresetVerificationMaxAttempts; attempt++)
        {
            yield return new WaitForSecondsRealtime(LedPresetReadbackVerifyDelaySeconds);

            SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
            if (manager == null || !manager.isConnected || GetLedPreset() != expectedPreset)
            {
                ledPresetVerificationRoutine = null;
                yield break;
            }

            ledReadbackDispatchRealtime = Time.realtimeSinceStartup;
            QuariraAppDeviceSettingsProtocol.RequestLedMode(manager);
            QuariraAppDeviceSettingsProtocol.RequestLedBrightness(manager);
            yield return new WaitForSecondsRealtime(LedPresetReadbackResponseSettleSeconds);

            // Read again because the instance or the connection may have changed during the wait.
            manager = SELDEREX.ConnectionManager.instance;
            if (manager == null || !manager.isConnected || GetLedPreset() != expectedPreset)
            {
                ledPresetVerificationRoutine = null;
                yield break;
            }

            if (DoesDeviceLedPresetMatchExpected(expectedPreset))
            {
                ledPresetVerificationRoutine = null;
                yield break;
            }

            if (attempt + 1 < LedPresetVerificationMaxAttempts)
            {
                Debug.LogWarning("[QuariraPreferencesService] LED preset readback did not match app preference after write; retrying once. " +
                                 "expected=" + expectedPreset + ", device=" + BuildDeviceLedPresetDebug());
                ApplyLedPreferencesToConnectionManager(manager);
            }
        }

        Debug.LogWarning("[QuariraPreferencesService] LED preset readback still does not match app preference after retry. " +
                         "expected=" + expectedPreset + ", device=" + BuildDeviceLedPresetDebug());
        ledPresetVerificationRoutine = null;
    }

    /// <summary>
    /// Off only needs dark mode reported. Dim and On need a non-dark mode and a brightness within 1
    /// of 25 or 100, so a device reporting 24 passes as Dim.
    /// </summary>
    private bool DoesDeviceLedPresetMatchExpected(QuariraLedPreset expectedPreset)
    {
        if (!HasDeviceLedMode)
        {
            return false;
        }

        if (expectedPreset == QuariraLedPreset.Off)
        {
            return DeviceLedDarkMode;
        }

        if (DeviceLedDarkMode || !HasDeviceLedBrightnessPercent)
        {
            return false;
        }

        int expectedPercent = expectedPreset == QuariraLedPreset.Dim ? DimLedBrightnessPercent : FullLedBrightnessPercent;
        return Mathf.Abs(DeviceLedBrightnessPercent - expectedPercent) <= 1;
    }

    private string BuildDeviceLedPresetDebug()
    {
        string mode = HasDeviceLedMode ? (DeviceLedDarkMode ? "dark" : "normal") : "unknown";
        string brightness = HasDeviceLedBrightnessPercent
            ? DeviceLedBrightnessPercent.ToString(CultureInfo.InvariantCulture) + "%"
            : "unknown";
        return "mode=" + mode + ", brightness=" + brightness;
    }

    private void StopLedBrightnessApplyRoutine()
    {
        if (ledBrightnessApplyRoutine == null)
        {
            return;
        }

        StopCoroutine(ledBrightnessApplyRoutine);
        ledBrightnessApplyRoutine = null;
    }

    /// <summary>
    /// Also clears the round-trip stamp so a later brightness reply does not log a stale timing.
    /// </summary>
    private void StopLedPresetVerificationRoutine()
    {
        ledReadbackDispatchRealtime = -1f;
        if (ledPresetVerificationRoutine == null)
        {
            return;
        }

        StopCoroutine(ledPresetVerificationRoutine);
        ledPresetVerificationRoutine = null;
    }

    private void QueueSleepTimeoutReadbackVerification(int expectedMinutes, bool sendIfConnected)
    {
        StopSleepTimeoutVerificationRoutine();
        if (!sendIfConnected)
        {
            return;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected || !DeviceSupportsSettingsReadback())
        {
            return;
        }

        sleepTimeoutVerificationRoutine = StartCoroutine(VerifySleepTimeoutAfterWrite(expectedMinutes));
    }

    /// <summary>
    /// Same two-round pattern as the LED check, applied to the sleep timeout; the retry resends the
    /// expected minutes directly.
    /// </summary>
    private IEnumerator VerifySleepTimeoutAfterWrite(int expectedMinutes)
    {
        for (int attempt = 0; attempt < SleepTimeoutVerificationMaxAttempts; attempt++)
        {
            yield return new WaitForSecondsRealtime(SleepTimeoutReadbackVerifyDelaySeconds);

            SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
            if (manager == null || !manager.isConnected || GetDesiredSleepTimeoutMinutesForDevice() != expectedMinutes)
            {
                sleepTimeoutVerificationRoutine = null;
                yield break;
            }

            QuariraAppDeviceSettingsProtocol.RequestSleepTimeout(manager);
            yield return new WaitForSecondsRealtime(SleepTimeoutReadbackResponseSettleSeconds);

            manager = SELDEREX.ConnectionManager.instance;
            if (manager == null || !manager.isConnected || GetDesiredSleepTimeoutMinutesForDevice() != expectedMinutes)
            {
                sleepTimeoutVerificationRoutine = null;
                yield break;
            }

            if (DoesDeviceSleepTimeoutMatchExpected(expectedMinutes))
            {
                sleepTimeoutVerificationRoutine = null;
                yield break;
            }

            if (attempt + 1 < SleepTimeoutVerificationMaxAttempts)
            {
                Debug.LogWarning("[QuariraPreferencesService] Sleep timeout readback did not match app preference after write; retrying once. " +
                                 "expected=" + expectedMinutes + ", device=" + BuildDeviceSleepTimeoutDebug());
                QuariraAppDeviceSettingsProtocol.SetSleepTimeoutMinutes(manager, expectedMinutes);
            }
        }

        Debug.LogWarning("[QuariraPreferencesService] Sleep timeout readback still does not match app preference after retry. " +
                         "expected=" + expectedMinutes + ", device=" + BuildDeviceSleepTimeoutDebug());
        sleepTimeoutVerificationRoutine = null;
    }

    /// <summary>
    /// The expected value is clamped to 0–60, the same range StoreDeviceSleepTimeoutMinutes applies
    /// to replies, so both sides are compared in one range.
    /// </summary>
    private bool DoesDeviceSleepTimeoutMatchExpected(int expectedMinutes)
    {
        return HasDeviceSleepTimeoutMinutes &&
               DeviceSleepTimeoutMinutes == Mathf.Clamp(expectedMinutes, 0, MaxSleepTimeoutMinutes);
    }

    private string BuildDeviceSleepTimeoutDebug()
    {
        return HasDeviceSleepTimeoutMinutes
            ? DeviceSleepTimeoutMinutes.ToString(CultureInfo.InvariantCulture)
            : "unknown";
    }

    private void StopSleepTimeoutVerificationRoutine()
    {
        if (sleepTimeoutVerificationRoutine == null)
        {
            return;
        }

        StopCoroutine(sleepTimeoutVerificationRoutine);
        sleepTimeoutVerificationRoutine = null;
    }

    /// <summary>
    /// Shows the saved port or BLE name when there is one, otherwise a generic label for the
    /// transport. LastUsed chooses between them by LastTransport.
    /// </summary>
    public string BuildPreferredConnectionSummary()
    {
        if (PreferredTransport == QuariraPreferredTransport.Manual)
        {
            return "Manual connection";
        }

        if (PreferredTransport == QuariraPreferredTransport.Serial)
        {
            return string.IsNullOrWhiteSpace(LastSerialPort) ? "Serial when available" : LastSerialPort.Trim();
        }

        if (PreferredTransport == QuariraPreferredTransport.BLE)
        {
            return string.IsNullOrWhiteSpace(LastBleDeviceName) ? "Bluetooth device" : LastBleDeviceName.Trim();
        }

        if (LastTransport == QuariraPreferredTransport.Serial)
        {
            return string.IsNullOrWhiteSpace(LastSerialPort) ? "Last serial device" : LastSerialPort.Trim();
        }

        return string.IsNullOrWhiteSpace(LastBleDeviceName) ? "Last connected device" : LastBleDeviceName.Trim();
    }

    /// <summary>
    /// Serial port first when serial was used last, then the BLE name, then any saved port,
    /// otherwise an empty string.
    /// </summary>
    public string BuildSavedConnectionDisplayName()
    {
        if (LastTransport == QuariraPreferredTransport.Serial && !string.IsNullOrWhiteSpace(LastSerialPort))
        {
            return LastSerialPort.Trim();
        }

        if (!string.IsNullOrWhiteSpace(LastBleDeviceName))
        {
            return LastBleDeviceName.Trim();
        }

        return !string.IsNullOrWhiteSpace(LastSerialPort) ? LastSerialPort.Trim() : string.Empty;
    }

    /// <summary>
    /// Empty when a preferred connection can start; otherwise the first blocking reason, checked in
    /// the same order as CanBeginPreferredConnection.
    /// </summary>
    public string BuildPreferredConnectionUnavailableReason()
    {
        if (PreferredTransport == QuariraPreferredTransport.Manual)
        {
            return "Preferred connection is set to Manual.";
        }

        if (PreferredTransport == QuariraPreferredTransport.Serial && !IsSerialTransportSupported())
        {
            return "Serial is only supported on Windows and macOS desktop builds.";
        }

        SELDEREX.API.DeviceState state = ResolvePreferredDeviceState();
        if (state == SELDEREX.API.DeviceState.Serial && !IsSerialTransportSupported())
        {
            return "Serial is only supported on Windows and macOS desktop builds.";
        }

        if (state == SELDEREX.API.DeviceState.BLE)
        {
            if (!NearbyPermissionEnabled)
            {
                return "Nearby is off in App Preferences.";
            }
            if (!HasSavedBleDevice())
            {
                return "No saved Bluetooth device.";
            }
        }

        return string.Empty;
    }

    public string BuildNewDevicePairingUnavailableReason()
    {
        SELDEREX.API.DeviceState state = ResolveNewDevicePairingState();
        if (state == SELDEREX.API.DeviceState.Serial && !IsSerialTransportSupported())
        {
            return "Serial is only supported on Windows and macOS desktop builds.";
        }

        if (state == SELDEREX.API.DeviceState.BLE && !NearbyPermissionEnabled)
        {
            return "Nearby is off in App Preferences.";
        }

        return string.Empty;
    }

    /// <summary>
    /// Converted to local time and formatted with the current culture as "Today at", "Yesterday at"
    /// or a short month, day and year. Ticks outside DateTime's range count as not recorded.
    /// </summary>
    public string BuildLastConnectedSummary()
    {
        if (LastConnectedUtcTicks <= 0L)
        {
            return "Not recorded";
        }

        DateTime localTime;
        try
        {
            localTime = new DateTime(LastConnectedUtcTicks, DateTimeKind.Utc).ToLocalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            return "Not recorded";
        }

        DateTime now = DateTime.Now.Date;
        if (localTime.Date == now)
        {
            return "Today at " + localTime.ToString("h:mm tt");
        }
        if (localTime.Date == now.AddDays(-1d))
        {
            return "Yesterday at " + localTime.ToString("h:mm tt");
        }

        return localTime.ToString("MMM d, yyyy");
    }

    /// <summary>
    /// Starts a connection to the preferred target. It refuses when no target is allowed, or a
    /// connection already exists or is starting. Serial goes through TryBeginSerialAutoConnection,
    /// and BLE asks ConnectionManager to connect to the saved id and name.
    /// </summary>
    public bool TryBeginPreferredConnection()
    {
        LastConnectionActionFailureReason = string.Empty;
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (!CanBeginPreferredConnection() || manager == null || manager.isConnected || manager.IsConnectingInProgress())
        {
            return false;
        }

        if (ResolvePreferredDeviceState() == SELDEREX.API.DeviceState.Serial)
        {
            return TryBeginSerialAutoConnection(manager);
        }

        return manager.BeginBleAutoConnectToDevice(LastBleDeviceId, LastBleDeviceName);
    }

    /// <summary>
    /// Lifts session suppression and starts pairing a new device. Serial uses auto-connect; BLE
    /// first clears ConnectionManager's saved auto-connect target, so the BLE session starts
    /// without it. Pairing does not need a saved device.
    /// </summary>
    public bool TryBeginNewDevicePairing()
    {
        ResumeAutoReconnectForCurrentSession();
        LastConnectionActionFailureReason = string.Empty;
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        SELDEREX.API.DeviceState pairingState = ResolveNewDevicePairingState();
        if (!CanBeginConnectionForState(pairingState) || manager == null || manager.isConnected || manager.IsConnectingInProgress())
        {
            return false;
        }

        if (pairingState == SELDEREX.API.DeviceState.Serial)
        {
            return TryBeginSerialAutoConnection(manager);
        }

        manager.ClearBleAutoConnectTarget();
        manager.Init(SELDEREX.API.DeviceState.BLE);
        return true;
    }

    public bool CanBeginPreferredConnection()
    {
        if (PreferredTransport == QuariraPreferredTransport.Manual)
        {
            return false;
        }

        SELDEREX.API.DeviceState state = ResolvePreferredDeviceState();
        if (!CanBeginConnectionForState(state))
        {
            return false;
        }
        return state != SELDEREX.API.DeviceState.BLE || HasSavedBleDevice();
    }

    public bool CanBeginNewDevicePairing()
    {
        return CanBeginConnectionForState(ResolveNewDevicePairingState());
    }

    /// <summary>
    /// Maps the preference to a ConnectionManager state. Serial, or LastUsed with Serial used last,
    /// gives Serial; every other value, Manual included, gives BLE.
    /// </summary>
    public SELDEREX.API.DeviceState ResolvePreferredDeviceState()
    {
        if (PreferredTransport == QuariraPreferredTransport.Serial && IsSerialTransportSupported())
        {
            return SELDEREX.API.DeviceState.Serial;
        }
        if (PreferredTransport == QuariraPreferredTransport.BLE)
        {
            return SELDEREX.API.DeviceState.BLE;
        }
        if (PreferredTransport == QuariraPreferredTransport.LastUsed && LastTransport == QuariraPreferredTransport.Serial && IsSerialTransportSupported())
        {
            return SELDEREX.API.DeviceState.Serial;
        }
        return SELDEREX.API.DeviceState.BLE;
    }

    private SELDEREX.API.DeviceState ResolveNewDevicePairingState()
    {
        if (PreferredTransport == QuariraPreferredTransport.Serial && IsSerialTransportSupported())
        {
            return SELDEREX.API.DeviceState.Serial;
        }
        return SELDEREX.API.DeviceState.BLE;
    }

    /// <summary>
    /// Starts the asynchronous serial auto-connect. A false result is visible here only when the
    /// task has already finished. Otherwise this returns true, and a later failure arrives through
    /// OnSerialAutoConnectFailed, which is hooked to HandleSerialConnectionAttemptFailed.
    /// </summary>
    private bool TryBeginSerialAutoConnection(SELDEREX.ConnectionManager manager)
    {
        if (manager == null)
        {
            return false;
        }

        manager.ClearBleAutoConnectTarget();
        manager.SetPreferredTransport(SELDEREX.API.DeviceState.Serial, false);
        System.Threading.Tasks.Task<bool> connectTask = manager.AutoConnectSerialAsync();
        if (connectTask.IsCompleted && !connectTask.GetAwaiter().GetResult())
        {
            LastConnectionActionFailureReason = BuildSerialConnectionFailureMessage(manager.LastSerialAutoConnectFailureReason);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Serial needs transport support, BLE needs Nearby, and any other state passes.
    /// </summary>
    private bool CanBeginConnectionForState(SELDEREX.API.DeviceState state)
    {
        if (state == SELDEREX.API.DeviceState.Serial)
        {
            return IsSerialTransportSupported();
        }
        return state != SELDEREX.API.DeviceState.BLE || NearbyPermissionEnabled;
    }

    private void ClearQueuedBleAutoReconnectTarget()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null)
        {
            return;
        }

        manager.ClearBleAutoConnectTarget();
    }

    /// <summary>
    /// Clears the BLE target. If ConnectionManager is in the BLE state, it also stops scanning and
    /// disconnects a connect that is in progress without a BLE link; an established BLE link stays
    /// up.
    /// </summary>
    private void StopBleReconnectAttemptForDisabledAutoReconnect()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null)
        {
            return;
        }

        manager.ClearBleAutoConnectTarget();
        if (manager.deviceState != SELDEREX.API.DeviceState.BLE)
        {
            return;
        }

        manager.StopScan();
        if (manager.IsConnectingInProgress() && !manager.IsBleConnected)
        {
            manager.Disconnect();
        }
        Debug.Log("[QuariraPreferencesService] Stopped queued BLE auto-reconnect activity because Auto-reconnect was disabled.");
    }

    /// <summary>
    /// LastUsed and Manual leave BluetoothEnabled as it was.
    /// </summary>
    private void SyncBluetoothPreferenceFromPreferredTransport()
    {
        if (PreferredTransport == QuariraPreferredTransport.BLE)
        {
            BluetoothEnabled = true;
        }
        else if (PreferredTransport == QuariraPreferredTransport.Serial)
        {
            BluetoothEnabled = false;
        }
    }

    /// <summary>
    /// Sends the effective timeout, which is 0 when the timer is off, and schedules readback
    /// verification of that same value.
    /// </summary>
    private bool ApplySleepTimeout(bool sendIfConnected)
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager != null)
        {
            int sleepTimeoutMinutes = GetDesiredSleepTimeoutMinutesForDevice();
            bool sent = QuariraAppDeviceSettingsProtocol.SetSleepTimeoutMinutes(manager, sleepTimeoutMinutes, sendIfConnected);
            QueueSleepTimeoutReadbackVerification(sleepTimeoutMinutes, sendIfConnected);
            return sent;
        }
        return false;
    }

    private int GetDesiredSleepTimeoutMinutesForDevice()
    {
        return SleepTimerEnabled ? SleepTimeoutMinutes : 0;
    }

    /// <summary>
    /// Channel-volume firmware sets disabled scents to 0. 3.2.x–3.3.x firmware gets a full muting
    /// array built from the saved scent states. Other firmware gets nothing.
    /// </summary>
    private bool ApplySavedScentLabChannelOutputSettingsToConnectedDevice(bool sendIfConnected = true, bool compareAgainstObserved = false)
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return false;
        }

        if (DeviceSupportsChannelVolume())
        {
            return ApplySavedDisabledScentLabChannelsToConnectedDevice(manager, sendIfConnected, compareAgainstObserved);
        }

        if (!DeviceSupportsLegacyChannelMuting())
        {
            return false;
        }

        bool[] savedMuting = BuildSavedScentLabChannelMuting();
        if (savedMuting == null)
        {
            return false;
        }

        if (compareAgainstObserved && HasDeviceChannelMuting && AreChannelMutingEqual(savedMuting, deviceChannelMuting))
        {
            return false;
        }

        return QuariraAppDeviceSettingsProtocol.SetChannelMuting(manager, savedMuting, sendIfConnected);
    }

    /// <summary>
    /// Runs when the device reports a scent name for a channel, so that channel gets its saved
    /// enabled state right away. On channel-volume firmware only disabling is sent, because
    /// restoreEnabledClamp is false. Legacy firmware gets the whole muting array, starting from the
    /// last observed muting, or all unmuted when none is cached.
    /// </summary>
    private void ApplySavedScentLabChannelOutputForScentName(string scentName, int channelIndex)
    {
        if (string.IsNullOrWhiteSpace(scentName) ||
            channelIndex < 0 ||
            channelIndex >= 16)
        {
            return;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return;
        }

        bool enabled = ScentLabScentCardController.IsScentEnabled(scentName);
        if (DeviceSupportsChannelVolume())
        {
            ApplyScentLabChannelEnabledState(scentName, channelIndex, enabled, false);
            return;
        }

        if (!DeviceSupportsLegacyChannelMuting())
        {
            return;
        }

        bool[] currentMuting = GetDeviceChannelMutingSnapshot();
        if (currentMuting == null || currentMuting.Length != 16)
        {
            currentMuting = new bool[16];
        }
        currentMuting[channelIndex] = !enabled;
        QuariraAppDeviceSettingsProtocol.SetChannelMuting(manager, currentMuting);
    }

    /// <summary>
    /// Sends volume 0 for each named channel whose scent is disabled, skipping channels already
    /// known to be at 0 when compareAgainstObserved is set. Enabled and unnamed channels are not
    /// written, and nothing is sent when sendIfConnected is false.
    /// </summary>
    private bool ApplySavedDisabledScentLabChannelsToConnectedDevice(
        SELDEREX.ConnectionManager manager,
        bool sendIfConnected,
        bool compareAgainstObserved)
    {
        if (!sendIfConnected || manager == null || !manager.isConnected)
        {
            return false;
        }

        DeviceStatus status = DeviceStatus.instance;
        if (status == null || status.channelData == null)
        {
            return false;
        }

        bool sent = false;
        int count = Mathf.Min(16, status.channelData.Count);
        for (int channelIndex = 0; channelIndex < count; channelIndex++)
        {
            string name = status.channelData[channelIndex].name;
            if (string.IsNullOrWhiteSpace(name) || ScentLabScentCardController.IsScentEnabled(name))
            {
                continue;
            }

            if (compareAgainstObserved &&
                deviceChannelVolumes != null &&
                deviceChannelVolumeKnown != null &&
                deviceChannelVolumeKnown[channelIndex] &&
                deviceChannelVolumes[channelIndex] == 0)
            {
                continue;
            }

            if (QuariraAppDeviceSettingsProtocol.SetChannelVolume(manager, channelIndex, 0, true, false))
            {
                StoreQueuedDeviceChannelVolume(channelIndex, 0);
                sent = true;
            }
        }

        return sent;
    }

    /// <summary>
    /// Every channel starts at the calibration level's volume, and named channels whose scent is
    /// disabled are set to 0. Without channel names, all 16 keep the calibration volume.
    /// </summary>
    private byte[] BuildDesiredChannelVolumes()
    {
        byte volume = QuariraAppDeviceSettingsProtocol.GetCalibrationChannelVolume(CalibrationIntensityLevel);
        byte[] volumes = new byte[16];
        for (int i = 0; i < volumes.Length; i++)
        {
            volumes[i] = volume;
        }

        DeviceStatus status = DeviceStatus.instance;
        if (status == null || status.channelData == null)
        {
            return volumes;
        }

        int count = Mathf.Min(16, status.channelData.Count);
        for (int channelIndex = 0; channelIndex < count; channelIndex++)
        {
            string name = status.channelData[channelIndex].name;
            if (!string.IsNullOrWhiteSpace(name) && !ScentLabScentCardController.IsScentEnabled(name))
            {
                volumes[channelIndex] = 0;
            }
        }

        return volumes;
    }

    /// <summary>
    /// Starts from the observed muting, or all unmuted, and overwrites named channels from the
    /// saved scent state; unnamed channels keep the observed value. Returns null when no channel
    /// has a name, so nothing is sent.
    /// </summary>
    private bool[] BuildSavedScentLabChannelMuting()
    {
        DeviceStatus status = DeviceStatus.instance;
        if (status == null || status.channelData == null)
        {
            return null;
        }

        bool[] muting = GetDeviceChannelMutingSnapshot();
        if (muting == null || muting.Length != 16)
        {
            muting = new bool[16];
        }

        bool hasSavedNames = false;
        int count = Mathf.Min(16, status.channelData.Count);
        for (int channelIndex = 0; channelIndex < count; channelIndex++)
        {
            string name = status.channelData[channelIndex].name;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            muting[channelIndex] = !ScentLabScentCardController.IsScentEnabled(name);
            hasSavedNames = true;
        }

        return hasSavedNames ? muting : null;
    }

    /// <summary>
    /// Element-wise comparison; null or a length mismatch counts as different.
    /// </summary>
    private static bool AreChannelMutingEqual(bool[] left, bool[] right)
    {
        if (left == null || right == null || left.Length != right.Length)
        {
            return false;
        }

        for (int i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Element-wise comparison; null or a length mismatch counts as different.
    /// </summary>
    private static bool AreChannelVolumesEqual(byte[] left, byte[] right)
    {
        if (left == null || right == null || left.Length != right.Length)
        {
            return false;
        }

        for (int i = 0; i < left.Length; i++)
        {
            if (left[i] != right[i])
            {
                return false;
            }
        }

        return true;
    }

    private void HandleScentNameReceived(string scentName, int channelIndex)
    {
        ApplySavedScentLabChannelOutputForScentName(scentName, channelIndex);
    }

    /// <summary>
    /// Parses a device reply and stores it in the cache. Every recognized kind also refreshes the
    /// sync time and raises DeviceSettingsChanged; an unrecognized kind returns before that.
    /// </summary>
    private void HandleDeviceSettingsResponse(byte[] packet)
    {
        if (!QuariraAppDeviceSettingsProtocol.TryParseResponse(packet, out QuariraAppDeviceSettingResponse response))
        {
            return;
        }

        switch (response.Kind)
        {
            case QuariraAppDeviceSettingKind.ChannelMuting:
                StoreDeviceChannelMuting(response.ChannelMuting);
                break;
            case QuariraAppDeviceSettingKind.ChannelVolume:
                StoreDeviceChannelVolume(response.ChannelIndex, response.IntValue);
                break;
            case QuariraAppDeviceSettingKind.LegacyMasterVolume:
                StoreDeviceLegacyMasterVolumePercent(response.IntValue);
                break;
            case QuariraAppDeviceSettingKind.LedMode:
                StoreDeviceLedMode(response.BoolValue);
                break;
            case QuariraAppDeviceSettingKind.LedBrightness:
                if (ledReadbackDispatchRealtime >= 0f)
                {
                    float roundTripSeconds = Time.realtimeSinceStartup - ledReadbackDispatchRealtime;
                    ledReadbackDispatchRealtime = -1f;
                    Debug.Log("[QuariraPreferencesService] LED readback round-trip " +
                              roundTripSeconds.ToString("F2", CultureInfo.InvariantCulture) +
                              "s, device brightness=" + response.IntValue + "%.");
                }
                StoreDeviceLedBrightnessPercent(response.IntValue);
                break;
            case QuariraAppDeviceSettingKind.SleepTimeout:
                StoreDeviceSleepTimeoutMinutes(response.IntValue);
                break;
            default:
                return;
        }

        MarkDeviceSettingsCacheSynced();
    }

    /// <summary>
    /// Handles acknowledgements of channel-volume writes. An accepted write records the volume the
    /// device actually applied, and clears the pending flag only if no newer value was queued. A
    /// rejected write gets one resend or a readback.
    /// </summary>
    private void HandleDeviceSettingsRequestCompleted(byte[] request, byte[] response)
    {
        if (!QuariraAppDeviceSettingsProtocol.TryParseChannelVolumeSetAcknowledgement(
                request,
                response,
                out int channel,
                out byte requestedVolume,
                out byte actualVolume,
                out bool accepted))
        {
            return;
        }

        if (accepted)
        {
            StoreDeviceChannelVolume(channel, actualVolume);
            CompletePendingDeviceChannelVolumeIfCurrent(channel, requestedVolume);
            MarkDeviceSettingsCacheSynced();
        }
        else
        {
            RetryOrReconcileDeviceChannelVolume(channel, requestedVolume, "device rejected the value", true);
        }
    }

    /// <summary>
    /// A timed-out write gets no resend from here, only the readback path.
    /// </summary>
    private void HandleDeviceSettingsRequestTimedOut(byte[] request)
    {
        if (!QuariraAppDeviceSettingsProtocol.TryParseChannelVolumeSetRequest(
                request,
                out int channel,
                out byte requestedVolume))
        {
            return;
        }

        RetryOrReconcileDeviceChannelVolume(channel, requestedVolume, "confirmation timed out", false);
    }

    /// <summary>
    /// Hooks again when ConnectionManager.instance changes, unsubscribing from the old instance
    /// first. It then queues a reconnect, because a new manager is the first point at which one can
    /// start.
    /// </summary>
    private void HookConnectionManager()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || hookedConnectionManager == manager)
        {
            return;
        }

        UnhookConnectionManager();
        hookedConnectionManager = manager;
        hookedConnectionManager.OnBLEConnected.AddListener(HandleConnected);
        hookedConnectionManager.OnBLEDisconnected.AddListener(HandleDisconnected);
        hookedConnectionManager.OnBLEConnectionAttemptFailed.AddListener(HandleConnectionAttemptFailed);
        hookedConnectionManager.OnSerialAutoConnectFailed.AddListener(HandleSerialConnectionAttemptFailed);
        QueueAutoReconnectIfPossible();
    }

    private void UnhookConnectionManager()
    {
        if (hookedConnectionManager == null)
        {
            return;
        }

        hookedConnectionManager.OnBLEConnected.RemoveListener(HandleConnected);
        hookedConnectionManager.OnBLEDisconnected.RemoveListener(HandleDisconnected);
        hookedConnectionManager.OnBLEConnectionAttemptFailed.RemoveListener(HandleConnectionAttemptFailed);
        hookedConnectionManager.OnSerialAutoConnectFailed.RemoveListener(HandleSerialConnectionAttemptFailed);
        hookedConnectionManager = null;
    }

    /// <summary>
    /// Sets the not-before time to now plus the delay, unless the session is suppressed or already
    /// attempted, preferences are not loaded, or there is no target. For example, queued at
    /// unscaled time 10 s with the default delay, the attempt may start from 10.75 s.
    /// </summary>
    private void QueueAutoReconnectIfPossible(float delaySeconds = AutoReconnectStartupDelaySeconds)
    {
        if (autoReconnectSuppressedForCurrentSession || autoReconnectAttemptedThisSession || !loaded || !HasAutoReconnectTarget())
        {
            return;
        }
        autoReconnectNotBeforeRealtime = Time.unscaledTime + Mathf.Max(0f, delaySeconds);
    }

    /// <summary>
    /// Runs every frame. Suppression clears the queue. When another owner asks the shared reconnect
    /// to defer, an attempt that started but has no connection is released, cancelling an in-flight
    /// connect, and the check moves 2 s out. Otherwise, once the time comes, and a target still
    /// exists with nothing connected or connecting, it marks the session attempted and starts the
    /// preferred connection.
    /// </summary>
    private void TryBeginQueuedAutoReconnect()
    {
        if (autoReconnectSuppressedForCurrentSession)
        {
            autoReconnectNotBeforeRealtime = -1f;
            return;
        }

        // Deferral is considered only when an attempt is queued or already made, so an idle
        // service does not query the coordinator.
        if ((autoReconnectAttemptedThisSession || autoReconnectNotBeforeRealtime >= 0f) &&
            QuariraConnectionAutomationCoordinator.ShouldDeferSharedAutoReconnect(out string deferralOwner))
        {
            SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
            // Clearing the attempted flag lets the released attempt run again once the owner gives
            // up control.
            if (autoReconnectAttemptedThisSession && (connectionManager == null || !connectionManager.isConnected))
            {
                bool cancelledInFlightConnection = false;
                if (connectionManager != null && connectionManager.IsConnectingInProgress())
                {
                    connectionManager.CancelGlobalAutoConnect();
                    cancelledInFlightConnection = true;
                }

                autoReconnectAttemptedThisSession = false;
                Debug.Log(
                    cancelledInFlightConnection
                        ? "[QuariraPreferencesService] Canceled the in-flight shared auto-reconnect because '" + deferralOwner + "' took ownership."
                        : "[QuariraPreferencesService] Released the shared auto-reconnect attempt because '" + deferralOwner + "' took ownership.");
            }

            if (!string.Equals(autoReconnectDeferralOwner, deferralOwner, StringComparison.Ordinal))
            {
                autoReconnectDeferralOwner = deferralOwner;
                Debug.Log("[QuariraPreferencesService] Shared auto-reconnect deferred because '" +
                          autoReconnectDeferralOwner + "' owns connection automation.");
            }
            // Requeued 2 s out so the deferral is checked again; this also revives a released
            // attempt.
            autoReconnectNotBeforeRealtime = Time.unscaledTime + AutoReconnectRetryDelaySeconds;
            return;
        }

        if (autoReconnectAttemptedThisSession ||
            autoReconnectNotBeforeRealtime < 0f ||
            Time.unscaledTime < autoReconnectNotBeforeRealtime)
        {
            return;
        }

        if (!string.IsNullOrEmpty(autoReconnectDeferralOwner))
        {
            Debug.Log("[QuariraPreferencesService] Shared auto-reconnect ownership released by '" +
                      autoReconnectDeferralOwner + "'.");
            autoReconnectDeferralOwner = string.Empty;
        }

        if (!HasAutoReconnectTarget())
        {
            autoReconnectNotBeforeRealtime = -1f;
            return;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null)
        {
            return;
        }

        // An existing or in-progress connection ends the queue without an attempt.
        if (manager.isConnected || manager.IsConnectingInProgress())
        {
            autoReconnectNotBeforeRealtime = -1f;
            return;
        }

        // Marked attempted before connecting so the next frame cannot start a second attempt.
        autoReconnectAttemptedThisSession = true;
        autoReconnectNotBeforeRealtime = -1f;
        AutoReconnectAttemptStarted?.Invoke();
        if (!TryBeginPreferredConnection())
        {
            Debug.Log("[QuariraPreferencesService] Auto-reconnect was not started. Connection manager is unavailable, connected, or already connecting.");
            // Only a refusal that left a failure reason, such as a serial auto-connect that failed
            // at once, is retried from here. Later BLE failures arrive through
            // OnBLEConnectionAttemptFailed.
            if (!string.IsNullOrWhiteSpace(LastConnectionActionFailureReason))
            {
                ScheduleAutoReconnectRetryAfterFailure(LastConnectionActionFailureReason);
            }
        }
    }

    /// <summary>
    /// Starts the device-settings cycle for a new connection. It drops the previous cache and
    /// protocol state, binds DeviceStatus to the new session, records the device, resets reconnect
    /// counters and gate flags, then either syncs now or defers.
    /// </summary>
    private void HandleConnected()
    {
        if (!loaded)
        {
            Load();
        }
        // Stopped and cleared before the session begins, so the cache holds only values read on
        // this connection.
        StopDeviceSettingsReadbackRoutine();
        ClearDeviceSettingsCache(false);
        QuariraAppDeviceSettingsProtocol.ResetTransientState();
        SELDEREX.ConnectionManager connectionManager = SELDEREX.ConnectionManager.instance;
        DeviceStatus connectedStatus = DeviceStatus.instance;
        connectedStatus?.BeginConnectionSession(connectionManager);
        SaveConnectedDeviceFromCurrentConnection();
        autoReconnectRetryAttempts = 0;
        autoReconnectNotBeforeRealtime = -1f;
        postConnectCriticalMetadataSettledForCurrentConnection = false;
        // DeviceStatus may already be initialized for this session, in which case the init gate
        // starts open.
        postConnectDeviceStatusInitSettledForCurrentConnection =
            connectedStatus != null &&
            connectedStatus.IsBoundToCurrentConnectionSession &&
            connectedStatus.initDataLoaded;
        postConnectDeviceStatusInitTimeoutLoggedForCurrentConnection = false;
        // The 45 s deadline only controls a one-time warning in
        // IsConnectedDeviceStatusInitStillLoading; the sync stays deferred until init completes.
        postConnectDeviceStatusInitWaitDeadlineRealtime =
            Time.unscaledTime + PostConnectDeviceStatusInitDeferTimeoutSeconds;
        if (ShouldDeferPostConnectDeviceSettingsSync(out string postConnectDeferReason))
        {
            DeferPostConnectDeviceSettingsSync(postConnectDeferReason);
            // Only missing metadata is resolved actively here; the other reasons wait for their
            // own flows to finish.
            if (string.Equals(postConnectDeferReason, "critical_metadata_missing", StringComparison.Ordinal))
            {
                StartPostConnectCriticalMetadataResolve();
            }
        }
        else
        {
            RunPostConnectDeviceSettingsSync("connected");
        }
    }

    /// <summary>
    /// Checks the reasons in a fixed order and reports the first that applies: bootstrap metadata
    /// running, mobile or desktop onboarding suppression, no firmware version yet, DeviceStatus
    /// init not done.
    /// </summary>
    private bool ShouldDeferPostConnectDeviceSettingsSync(out string reason)
    {
        if (QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress)
        {
            reason = "critical_metadata_in_progress";
            return true;
        }

        if (MainMobileFlowController.SuppressSharedPostConnectDeviceSettingsForMobileOnboarding)
        {
            reason = "mobile_onboarding_bootstrap";
            return true;
        }

        if (DesktopSetupFlowController.SuppressSharedPostConnectDeviceSettingsForDesktopOnboarding)
        {
            reason = "desktop_onboarding_bootstrap";
            return true;
        }

        if (IsConnectedDeviceCriticalMetadataMissing())
        {
            reason = "critical_metadata_missing";
            return true;
        }

        if (IsConnectedDeviceStatusInitStillLoading())
        {
            reason = "device_status_init_loading";
            return true;
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// True when DeviceStatus is not initialized for this session and its firmware version is not a
    /// valid value. False once the metadata gate has settled, and false when not connected.
    /// </summary>
    private bool IsConnectedDeviceCriticalMetadataMissing()
    {
        if (postConnectCriticalMetadataSettledForCurrentConnection)
        {
            return false;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        if (manager != null && manager.isConnected && status != null)
        {
            return (!status.IsBoundToCurrentConnectionSession || !status.initDataLoaded) && !QuariraDeviceMetadataResult.IsValidValue(status.firmwareVersion);
        }

        return false;
    }

    /// <summary>
    /// Returns true, keeping the sync deferred, until DeviceStatus is initialized for the current
    /// session; having no connection or no DeviceStatus also counts as still loading. Past the
    /// deadline it warns once and keeps returning true.
    /// </summary>
    private bool IsConnectedDeviceStatusInitStillLoading()
    {
        if (postConnectDeviceStatusInitSettledForCurrentConnection)
        {
            return false;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        DeviceStatus status = DeviceStatus.instance;
        if (manager == null || !manager.isConnected || status == null)
        {
            return true;
        }

        if (status.IsBoundToCurrentConnectionSession && status.initDataLoaded)
        {
            postConnectDeviceStatusInitSettledForCurrentConnection = true;
            postConnectDeviceStatusInitWaitDeadlineRealtime = -1f;
            return false;
        }

        if (postConnectDeviceStatusInitWaitDeadlineRealtime > 0f &&
            Time.unscaledTime >= postConnectDeviceStatusInitWaitDeadlineRealtime)
        {
            postConnectDeviceStatusInitWaitDeadlineRealtime = -1f;
            if (!postConnectDeviceStatusInitTimeoutLoggedForCurrentConnection)
            {
                postConnectDeviceStatusInitTimeoutLoggedForCurrentConnection = true;
                Debug.LogWarning("[QuariraPreferencesService] DeviceStatus init did not complete before the post-connect settings deadline; retaining the safety gate until fresh device initialization succeeds.");
            }
        }

        return true;
    }

    /// <summary>
    /// Marks the sync as deferred, records why, sets the earliest recheck 0.75 s out, and stops any
    /// running readback so it cannot overlap the later sync.
    /// </summary>
    private void DeferPostConnectDeviceSettingsSync(string reason)
    {
        postConnectDeviceSettingsSyncDeferred = true;
        postConnectDeviceSettingsSyncDeferReason = string.IsNullOrWhiteSpace(reason) ? "bootstrap" : reason;
        postConnectDeviceSettingsSyncEarliestRealtime = Time.unscaledTime + PostConnectDeviceSettingsBootstrapGraceSeconds;
        StopDeviceSettingsReadbackRoutine();
        Debug.Log("[QuariraPreferencesService] Deferring post-connect device settings sync. reason=" + postConnectDeviceSettingsSyncDeferReason);
    }

    /// <summary>
    /// Called from Update and from the gate events. It runs the deferred sync once connected, not
    /// blocked by the bootstrap coordinator, past the grace time, and with no defer reason left.
    /// Otherwise it refreshes the reason and grace time and, for missing metadata, starts a
    /// resolve.
    /// </summary>
    private void TryFlushDeferredPostConnectDeviceSettingsSync()
    {
        if (!postConnectDeviceSettingsSyncDeferred)
        {
            return;
        }

        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return;
        }

        if (QuariraDeviceBootstrapCoordinator.CriticalMetadataInProgress)
        {
            return;
        }

        if (postConnectDeviceSettingsSyncEarliestRealtime > 0f &&
            Time.unscaledTime < postConnectDeviceSettingsSyncEarliestRealtime)
        {
            return;
        }

        if (ShouldDeferPostConnectDeviceSettingsSync(out string stillDeferredReason))
        {
            postConnectDeviceSettingsSyncDeferReason = string.IsNullOrWhiteSpace(stillDeferredReason)
                ? "bootstrap"
                : stillDeferredReason;
            postConnectDeviceSettingsSyncEarliestRealtime = Time.unscaledTime + PostConnectDeviceSettingsBootstrapGraceSeconds;
            if (string.Equals(stillDeferredReason, "critical_metadata_missing", StringComparison.Ordinal))
            {
                StartPostConnectCriticalMetadataResolve();
            }
            Debug.Log("[QuariraPreferencesService] Continuing post-connect device settings sync defer. reason=" + postConnectDeviceSettingsSyncDeferReason);
            return;
        }

        RunPostConnectDeviceSettingsSync("deferred_after_" + postConnectDeviceSettingsSyncDeferReason);
    }

    /// <summary>
    /// A metadata phase from one of the listed connection sources settles the metadata gate. Any
    /// phase end pushes a deferred sync's recheck at least 0.75 s out before it tries to flush.
    /// </summary>
    private void HandleCriticalMetadataPhaseEnded(string source)
    {
        if (IsPostConnectCriticalMetadataSource(source))
        {
            postConnectCriticalMetadataSettledForCurrentConnection = true;
        }

        if (postConnectDeviceSettingsSyncDeferred)
        {
            postConnectDeviceSettingsSyncEarliestRealtime = Mathf.Max(
                postConnectDeviceSettingsSyncEarliestRealtime,
                Time.unscaledTime + PostConnectDeviceSettingsBootstrapGraceSeconds);
        }
        TryFlushDeferredPostConnectDeviceSettingsSync();
    }

    /// <summary>
    /// A failed DeviceStatus init disconnects with a protocol-failure reason. A successful init
    /// counts only when DeviceStatus is bound and loaded for the current session; it then opens the
    /// init gate and lets a deferred sync run without waiting for the grace time.
    /// </summary>
    private void HandleDeviceStatusInitComplete(bool success)
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            return;
        }

        if (!success)
        {
            Debug.LogWarning("[QuariraPreferencesService] DeviceStatus init completed with failure before post-connect device settings sync.");
            manager.QueueDisconnectReason("ProtocolInitializationFailed");
            manager.Disconnect();
            return;
        }

        DeviceStatus status = DeviceStatus.instance;
        if (status == null || !status.IsBoundToCurrentConnectionSession || !status.initDataLoaded)
        {
            Debug.LogWarning("[QuariraPreferencesService] Ignored DeviceStatus init completion because it does not belong to the active connection session.");
            return;
        }

        postConnectDeviceStatusInitSettledForCurrentConnection = true;
        postConnectDeviceStatusInitWaitDeadlineRealtime = -1f;
        if (postConnectDeviceSettingsSyncDeferred)
        {
            postConnectDeviceSettingsSyncEarliestRealtime = Time.unscaledTime;
        }
        TryFlushDeferredPostConnectDeviceSettingsSync();
    }

    /// <summary>
    /// Metadata phases from these sources count as finishing post-connect metadata for this
    /// connection; phases from other sources leave the gate as it is.
    /// </summary>
    private static bool IsPostConnectCriticalMetadataSource(string source)
    {
        return string.Equals(source, "post_connect_preferences_gate", StringComparison.Ordinal) ||
               string.Equals(source, "mobile_connected_metadata", StringComparison.Ordinal) ||
               string.Equals(source, "mobile_onboarding_warm_load", StringComparison.Ordinal) ||
               string.Equals(source, "desktop_connected_metadata", StringComparison.Ordinal) ||
               string.Equals(source, "desktop_onboarding_warm_load", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only one resolve runs at a time.
    /// </summary>
    private void StartPostConnectCriticalMetadataResolve()
    {
        if (postConnectCriticalMetadataRoutine != null)
        {
            return;
        }

        postConnectCriticalMetadataRoutine = StartCoroutine(ResolvePostConnectCriticalMetadataThenFlush());
    }

    /// <summary>
    /// Runs the critical-metadata resolver under this service's own source name and settles the
    /// gate however it ended, so a timeout or failure does not hold the sync back indefinitely.
    /// </summary>
    private IEnumerator ResolvePostConnectCriticalMetadataThenFlush()
    {
        QuariraDeviceMetadataResult result = null;
        yield return StartCoroutine(QuariraDeviceMetadataResolver.ResolveCriticalMetadata(
            "post_connect_preferences_gate",
            PostConnectCriticalMetadataTimeoutSeconds,
            true,
            false,
            false,
            true,
            resolved => result = resolved));

        postConnectCriticalMetadataRoutine = null;
        postConnectCriticalMetadataSettledForCurrentConnection = true;
        Debug.Log("[QuariraPreferencesService] Post-connect critical metadata gate finished. status=" +
                  (result != null ? result.Status.ToString() : "missing") +
                  ", reason=" + (result?.Reason ?? "missing") +
                  ", firmware='" + (result?.FirmwareVersion ?? string.Empty) + "'.");
        TryFlushDeferredPostConnectDeviceSettingsSync();
    }

    private void StopPostConnectCriticalMetadataRoutine()
    {
        if (postConnectCriticalMetadataRoutine == null)
        {
            return;
        }

        StopCoroutine(postConnectCriticalMetadataRoutine);
        postConnectCriticalMetadataRoutine = null;
    }

    /// <summary>
    /// Clears the deferral and restarts the post-connect coroutine; the reason string is only
    /// logged.
    /// </summary>
    private void RunPostConnectDeviceSettingsSync(string reason)
    {
        postConnectDeviceSettingsSyncDeferred = false;
        postConnectDeviceSettingsSyncEarliestRealtime = -1f;
        postConnectDeviceSettingsSyncDeferReason = string.Empty;
        Debug.Log("[QuariraPreferencesService] Running post-connect device settings sync. reason=" + reason);

        StopDeviceSettingsReadbackRoutine();
        deviceSettingsReadbackRoutine = StartCoroutine(SynchronizeDeviceSettingsAfterConnect());
    }

    /// <summary>
    /// Tears down per-connection state: coroutines, gate flags, the device cache (with
    /// notification), protocol state and the DeviceStatus session. It then queues a reconnect with
    /// a fresh retry budget, unless the session is suppressed, the disconnect reason rules out
    /// reconnecting, or there is no target.
    /// </summary>
    private void HandleDisconnected()
    {
        if (!loaded)
        {
            Load();
        }
        StopLedBrightnessApplyRoutine();
        StopLedPresetVerificationRoutine();
        StopSleepTimeoutVerificationRoutine();
        StopDeviceSettingsReadbackRoutine();
        StopPostConnectCriticalMetadataRoutine();
        postConnectDeviceSettingsSyncDeferred = false;
        postConnectCriticalMetadataSettledForCurrentConnection = false;
        postConnectDeviceStatusInitSettledForCurrentConnection = false;
        postConnectDeviceStatusInitTimeoutLoggedForCurrentConnection = false;
        postConnectDeviceSettingsSyncEarliestRealtime = -1f;
        postConnectDeviceStatusInitWaitDeadlineRealtime = -1f;
        postConnectDeviceSettingsSyncDeferReason = string.Empty;
        ClearDeviceSettingsCache();
        QuariraAppDeviceSettingsProtocol.ResetTransientState();
        DeviceStatus.instance?.InvalidateConnectionSession();
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (autoReconnectSuppressedForCurrentSession ||
            (manager != null && manager.LastDisconnectSuppressesAutoReconnect))
        {
            autoReconnectNotBeforeRealtime = -1f;
            return;
        }

        if (!HasAutoReconnectTarget())
        {
            autoReconnectNotBeforeRealtime = -1f;
            return;
        }

        autoReconnectAttemptedThisSession = false;
        autoReconnectRetryAttempts = 0;
        QueueAutoReconnectIfPossible();
    }

    /// <summary>
    /// Post-connect sync. Firmware without readback gets every desired setting sent without
    /// comparison. Otherwise it requests all settings, waits up to 8 s for a complete set, adopts
    /// device values for preferences never stored, and sends only what differs. When something was
    /// sent, it reads everything again 1.5 s later so the cache reflects the writes.
    /// </summary>
    private IEnumerator SynchronizeDeviceSettingsAfterConnect()
    {
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            deviceSettingsReadbackRoutine = null;
            yield break;
        }

        if (!DeviceSupportsSettingsReadback())
        {
            ApplyDesiredDeviceSettings(manager, true, false);
            deviceSettingsReadbackRoutine = null;
            yield break;
        }

        RequestDeviceSettingsFromConnectedDevice();
        float deadline = Time.realtimeSinceStartup + DeviceSettingsInitialReadTimeoutSeconds;
        while (manager != null &&
               manager.isConnected &&
               Time.realtimeSinceStartup < deadline &&
               !HasCompleteDeviceSettingsReadback())
        {
            yield return null;
            manager = SELDEREX.ConnectionManager.instance;
        }

        manager = SELDEREX.ConnectionManager.instance;
        if (manager == null || !manager.isConnected)
        {
            deviceSettingsReadbackRoutine = null;
            yield break;
        }

        // After a timeout, settings with no reply stay unknown, so ApplyDesiredDeviceSettings
        // writes them.
        if (!HasCompleteDeviceSettingsReadback())
        {
            Debug.LogWarning("[QuariraPreferencesService] Device settings readback timed out; applying saved values only for missing or mismatched settings. received=" +
                             BuildDeviceSettingsReadbackSummary());
        }

        // Adoption comes first so the apply step compares against the adopted values and does not
        // overwrite the device with defaults.
        AdoptMissingPreferencesFromObservedDevice();
        if (ApplyDesiredDeviceSettings(manager))
        {
            yield return new WaitForSecondsRealtime(DeviceSettingsPostWriteReadbackDelaySeconds);
            manager = SELDEREX.ConnectionManager.instance;
            if (manager != null && manager.isConnected)
            {
                RequestDeviceSettingsFromConnectedDevice();
            }
        }

        deviceSettingsReadbackRoutine = null;
    }

    private void StopDeviceSettingsReadbackRoutine()
    {
        if (deviceSettingsReadbackRoutine == null)
        {
            return;
        }

        StopCoroutine(deviceSettingsReadbackRoutine);
        deviceSettingsReadbackRoutine = null;
    }

    /// <summary>
    /// Routes a failed connection attempt. When another owner controls connections it presents the
    /// failure, so no background retry is queued; otherwise a bounded retry is scheduled.
    /// </summary>
    private void HandleConnectionAttemptFailed(string reason)
    {
        if (!loaded)
        {
            Load();
        }

        if (QuariraConnectionAutomationCoordinator.ShouldDeferSharedAutoReconnect(out string deferralOwner))
        {
            autoReconnectNotBeforeRealtime = -1f;
            Debug.Log("[QuariraPreferencesService] Foreground connection owner '" + deferralOwner +
                      "' will present the connection failure; no background retry was queued. reason=" + reason);
            return;
        }

        ScheduleAutoReconnectRetryAfterFailure(reason);
    }

    private void HandleSerialConnectionAttemptFailed(string reason)
    {
        LastConnectionActionFailureReason = BuildSerialConnectionFailureMessage(reason);
        HandleConnectionAttemptFailed(reason);
    }

    /// <summary>
    /// Maps the failure code before the first ':' to user text. For example,
    /// "SerialPortOpenFailed:&lt;detail&gt;" selects the port-in-use message, and an unknown code
    /// shows the full reason.
    /// </summary>
    private static string BuildSerialConnectionFailureMessage(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return "Serial connection failed. Try reconnecting the Quarira USB cable.";
        }

        string code = reason.Split(':')[0];
        switch (code)
        {
            case "NoSupportedSerialAdapterFound":
            case "NoSerialPortsFound":
                return "No supported Quarira USB serial adapter was found.";
            case "SerialHandshakeFailed":
                return "The Quarira USB serial adapter was found, but the device did not respond.";
            case "SerialPortOpenFailed":
                return "The Quarira serial port could not be opened. Close other apps using the device and try again.";
            case "NativeSerialUnavailable":
                return "Serial connection support is unavailable on this platform.";
            case "SerialAutoConnectAlreadyRunning":
                return "A serial connection attempt is already in progress.";
            default:
                return "Serial connection failed: " + reason;
        }
    }

    /// <summary>
    /// Schedules the next attempt 2 s out while the retry count is below 3. Starting from 0, three
    /// failures raise it to 3, and the fourth failure stops retrying until a connect, a disconnect
    /// or a setter resets the counter.
    /// </summary>
    private void ScheduleAutoReconnectRetryAfterFailure(string reason)
    {
        if (autoReconnectSuppressedForCurrentSession)
        {
            autoReconnectNotBeforeRealtime = -1f;
            return;
        }

        if (!HasAutoReconnectTarget())
        {
            autoReconnectNotBeforeRealtime = -1f;
            return;
        }

        if (autoReconnectRetryAttempts >= AutoReconnectMaxRetryAttempts)
        {
            autoReconnectNotBeforeRealtime = -1f;
            Debug.Log("[QuariraPreferencesService] Auto-reconnect retry limit reached after connection failure: " + reason);
            return;
        }

        autoReconnectRetryAttempts++;
        autoReconnectAttemptedThisSession = false;
        QueueAutoReconnectIfPossible(AutoReconnectRetryDelaySeconds);
    }

    /// <summary>
    /// Either the id or the name counts as a saved device.
    /// </summary>
    private bool HasSavedBleDevice()
    {
        return !string.IsNullOrWhiteSpace(LastBleDeviceId) || !string.IsNullOrWhiteSpace(LastBleDeviceName);
    }

    /// <summary>
    /// The BLE state alone is not enough: the active transport mode must also not be serial.
    /// </summary>
    private static bool IsNativeBleConnection(SELDEREX.ConnectionManager manager)
    {
        return manager != null &&
               manager.isConnected &&
               manager.deviceState == SELDEREX.API.DeviceState.BLE &&
               manager.GetActiveTransportMode() != SELDEREX.API.SELDEREXConnectionTransportMode.Serial;
    }

    /// <summary>
    /// The master switch is on when any category is on.
    /// </summary>
    private void UpdateNotificationsAggregate()
    {
        NotificationsEnabled = LowBatteryNotificationsEnabled ||
                               ScentEmptyOrExpiredNotificationsEnabled ||
                               UpdateAvailableNotificationsEnabled ||
                               ProductNewsNotificationsEnabled ||
                               ContentExperiencesNotificationsEnabled;
    }

    /// <summary>
    /// Returns whether any of the six flags differed from the requested value.
    /// </summary>
    private bool SetAllNotificationCategories(bool enabled)
    {
        bool changed = NotificationsEnabled != enabled ||
                       LowBatteryNotificationsEnabled != enabled ||
                       ScentEmptyOrExpiredNotificationsEnabled != enabled ||
                       UpdateAvailableNotificationsEnabled != enabled ||
                       ProductNewsNotificationsEnabled != enabled ||
                       ContentExperiencesNotificationsEnabled != enabled;
        NotificationsEnabled = enabled;
        LowBatteryNotificationsEnabled = enabled;
        ScentEmptyOrExpiredNotificationsEnabled = enabled;
        UpdateAvailableNotificationsEnabled = enabled;
        ProductNewsNotificationsEnabled = enabled;
        ContentExperiencesNotificationsEnabled = enabled;
        return changed;
    }

    /// <summary>
    /// Whether any category key exists, which decides whether a permission grant may overwrite
    /// stored category choices.
    /// </summary>
    private static bool HasStoredNotificationCategoryPreference()
    {
        return PlayerPrefs.HasKey(LowBatteryNotificationsEnabledKey) ||
               PlayerPrefs.HasKey(ScentEmptyOrExpiredNotificationsEnabledKey) ||
               PlayerPrefs.HasKey(UpdateAvailableNotificationsEnabledKey) ||
               PlayerPrefs.HasKey(ProductNewsNotificationsEnabledKey) ||
               PlayerPrefs.HasKey(ContentExperiencesNotificationsEnabledKey);
    }

    private static string GetNotificationCategoryKey(QuariraNotificationCategory category)
    {
        switch (category)
        {
            case QuariraNotificationCategory.LowBattery:
                return LowBatteryNotificationsEnabledKey;
            case QuariraNotificationCategory.ScentEmptyOrExpired:
                return ScentEmptyOrExpiredNotificationsEnabledKey;
            case QuariraNotificationCategory.UpdateAvailable:
                return UpdateAvailableNotificationsEnabledKey;
            case QuariraNotificationCategory.ProductNews:
                return ProductNewsNotificationsEnabledKey;
            case QuariraNotificationCategory.ContentExperiences:
                return ContentExperiencesNotificationsEnabledKey;
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Persists every key and raises PreferencesChanged; setters call this even when their value
    /// did not change.
    /// </summary>
    private void SaveAndNotify()
    {
        Save();
        PreferencesChanged?.Invoke();
    }

    /// <summary>
    /// Compares formatted text, so a bool or enum that did not change raises nothing. The surface
    /// argument names where the change came from and defaults to "preferences".
    /// </summary>
    private void NotifyPreferenceChanged(string key, string category, object oldValue, object newValue, string surface = "preferences")
    {
        string before = FormatPreferenceValue(oldValue);
        string after = FormatPreferenceValue(newValue);
        if (string.Equals(before, after, StringComparison.Ordinal))
        {
            return;
        }

        PreferenceChangedDetailed?.Invoke(new QuariraPreferenceChange(key, category, before, after, surface));
    }

    /// <summary>
    /// Bools become lowercase "true"/"false" and null an empty string; enums and numbers use
    /// ToString.
    /// </summary>
    private static string FormatPreferenceValue(object value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        if (value is bool boolValue)
        {
            return boolValue ? "true" : "false";
        }

        return value.ToString();
    }

    /// <summary>
    /// Complete means every setting this firmware reports has arrived: volumes for all 16 channels
    /// on 3.4.0 and later; muting and the legacy master volume on 3.2.x–3.3.x; and LED mode, LED
    /// brightness and sleep timeout in every case.
    /// </summary>
    private bool HasCompleteDeviceSettingsReadback()
    {
        bool hasChannelOutput = DeviceSupportsChannelVolume()
            ? HasDeviceChannelVolumes
            : (!DeviceSupportsLegacyChannelMuting() || HasDeviceChannelMuting);
        bool hasLegacyMasterVolume = !DeviceSupportsLegacyMasterVolume() || HasDeviceLegacyMasterVolumePercent;
        return hasChannelOutput &&
               hasLegacyMasterVolume &&
               HasDeviceLedMode &&
               HasDeviceLedBrightnessPercent &&
               HasDeviceSleepTimeoutMinutes;
    }

    private string BuildDeviceSettingsReadbackSummary()
    {
        return "muting=" + HasDeviceChannelMuting +
               ", channelVolumes=" + HasDeviceChannelVolumes +
               ", legacyMasterVolume=" + HasDeviceLegacyMasterVolumePercent +
               ", ledMode=" + HasDeviceLedMode +
               ", ledBrightness=" + HasDeviceLedBrightnessPercent +
               ", sleep=" + HasDeviceSleepTimeoutMinutes;
    }

    /// <summary>
    /// Copies device values into preferences that were never stored, writing their keys directly
    /// and marking them stored so later saves keep them. Minutes are adopted only when the device
    /// reports a non-zero value; a device reporting 0 adopts a disabled timer and leaves the
    /// minutes as they were. Raises PreferencesChanged but not PreferenceChangedDetailed.
    /// </summary>
    private void AdoptMissingPreferencesFromObservedDevice()
    {
        bool changed = false;

        if (!hasStoredLedDarkModePreference && HasDeviceLedMode)
        {
            LedDarkMode = DeviceLedDarkMode;
            PlayerPrefs.SetInt(LedDarkModeKey, LedDarkMode ? 1 : 0);
            hasStoredLedDarkModePreference = true;
            changed = true;
        }

        if (!hasStoredLedBrightnessPreference && HasDeviceLedBrightnessPercent)
        {
            LedBrightnessPercent = Mathf.Clamp(DeviceLedBrightnessPercent, 1, FullLedBrightnessPercent);
            PlayerPrefs.SetInt(LedBrightnessPercentKey, LedBrightnessPercent);
            hasStoredLedBrightnessPreference = true;
            changed = true;
        }

        if (!hasStoredSleepTimerPreference && HasDeviceSleepTimeoutMinutes)
        {
            SleepTimerEnabled = DeviceSleepTimeoutMinutes > 0;
            PlayerPrefs.SetInt(SleepTimerEnabledKey, SleepTimerEnabled ? 1 : 0);
            hasStoredSleepTimerPreference = true;
            changed = true;
        }

        if (!hasStoredSleepTimeoutPreference && HasDeviceSleepTimeoutMinutes && DeviceSleepTimeoutMinutes > 0)
        {
            SleepTimeoutMinutes = NormalizeSleepTimeoutMinutes(DeviceSleepTimeoutMinutes);
            PlayerPrefs.SetInt(SleepTimeoutMinutesKey, SleepTimeoutMinutes);
            hasStoredSleepTimeoutPreference = true;
            changed = true;
        }

        if (!changed)
        {
            return;
        }

        PlayerPrefs.Save();
        PreferencesChanged?.Invoke();
    }

    /// <summary>
    /// Marks the mode known for this connection, which HasCompleteDeviceSettingsReadback and the
    /// compare paths rely on.
    /// </summary>
    private void StoreDeviceLedMode(bool darkMode)
    {
        DeviceLedDarkMode = darkMode;
        HasDeviceLedMode = true;
    }

    /// <summary>
    /// Clamped to 1–100, so a reported 0 is stored as 1.
    /// </summary>
    private void StoreDeviceLedBrightnessPercent(int percent)
    {
        DeviceLedBrightnessPercent = Mathf.Clamp(percent, 1, FullLedBrightnessPercent);
        HasDeviceLedBrightnessPercent = true;
    }

    /// <summary>
    /// Clamped to 0–60, where 0 keeps its meaning of timer off.
    /// </summary>
    private void StoreDeviceSleepTimeoutMinutes(int minutes)
    {
        DeviceSleepTimeoutMinutes = Mathf.Clamp(minutes, 0, MaxSleepTimeoutMinutes);
        HasDeviceSleepTimeoutMinutes = true;
    }

    /// <summary>
    /// Clamped to 0–100.
    /// </summary>
    private void StoreDeviceLegacyMasterVolumePercent(int percent)
    {
        DeviceLegacyMasterVolumePercent = Mathf.Clamp(percent, 0, FullLedBrightnessPercent);
        HasDeviceLegacyMasterVolumePercent = true;
    }

    /// <summary>
    /// Null replies are ignored; the array is copied at whatever length the reply had.
    /// </summary>
    private void StoreDeviceChannelMuting(bool[] muted)
    {
        if (muted == null)
        {
            return;
        }

        deviceChannelMuting = new bool[muted.Length];
        Array.Copy(muted, deviceChannelMuting, muted.Length);
        HasDeviceChannelMuting = true;
    }

    /// <summary>
    /// Records one channel's volume, ignoring out-of-range channels and clamping to 0–255.
    /// HasDeviceChannelVolumes turns true only when all 16 channels have reported, for example
    /// after all 16 per-channel requests have been answered.
    /// </summary>
    private void StoreDeviceChannelVolume(int channel, int volume)
    {
        int channelCount = 16;
        if (channel < 0 || channel >= channelCount)
        {
            return;
        }

        if (deviceChannelVolumes == null || deviceChannelVolumes.Length != channelCount)
        {
            deviceChannelVolumes = new byte[channelCount];
            deviceChannelVolumeKnown = new bool[channelCount];
        }
        else if (deviceChannelVolumeKnown == null || deviceChannelVolumeKnown.Length != channelCount)
        {
            deviceChannelVolumeKnown = new bool[channelCount];
        }

        deviceChannelVolumes[channel] = (byte)Mathf.Clamp(volume, 0, 255);
        deviceChannelVolumeKnown[channel] = true;
        bool allKnown = true;
        for (int i = 0; i < deviceChannelVolumeKnown.Length; i++)
        {
            if (!deviceChannelVolumeKnown[i])
            {
                allKnown = false;
                break;
            }
        }
        HasDeviceChannelVolumes = allKnown;
    }

    /// <summary>
    /// Records a sent but unconfirmed write, resets that channel's retry count, and notifies
    /// listeners so the pending value can be shown.
    /// </summary>
    private void StoreQueuedDeviceChannelVolume(int channel, byte volume)
    {
        int channelCount = 16;
        if (channel < 0 || channel >= channelCount)
        {
            return;
        }

        EnsureDesiredDeviceChannelVolumeState();
        desiredDeviceChannelVolumes[channel] = volume;
        deviceChannelVolumeApplyPending[channel] = true;
        deviceChannelVolumeRetryCounts[channel] = 0;
        DeviceSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Batch form; arrays that do not have exactly 16 entries are ignored.
    /// </summary>
    private void StoreQueuedDeviceChannelVolumes(byte[] volumes)
    {
        int channelCount = 16;
        if (volumes == null || volumes.Length != channelCount)
        {
            return;
        }

        EnsureDesiredDeviceChannelVolumeState();
        for (int i = 0; i < channelCount; i++)
        {
            desiredDeviceChannelVolumes[i] = volumes[i];
            deviceChannelVolumeApplyPending[i] = true;
            deviceChannelVolumeRetryCounts[i] = 0;
        }
        DeviceSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Allocates the three pending-write arrays on first use or after the cache was cleared.
    /// </summary>
    private void EnsureDesiredDeviceChannelVolumeState()
    {
        int channelCount = 16;
        if (desiredDeviceChannelVolumes == null || desiredDeviceChannelVolumes.Length != channelCount)
        {
            desiredDeviceChannelVolumes = new byte[channelCount];
        }
        if (deviceChannelVolumeApplyPending == null || deviceChannelVolumeApplyPending.Length != channelCount)
        {
            deviceChannelVolumeApplyPending = new bool[channelCount];
        }
        if (deviceChannelVolumeRetryCounts == null || deviceChannelVolumeRetryCounts.Length != channelCount)
        {
            deviceChannelVolumeRetryCounts = new int[channelCount];
        }
    }

    /// <summary>
    /// Clears pending only when the acknowledged volume is still the desired one. If a newer value
    /// was queued in the meantime, the channel stays pending until that value's own
    /// acknowledgement.
    /// </summary>
    private void CompletePendingDeviceChannelVolumeIfCurrent(int channel, byte completedVolume)
    {
        if (channel < 0 ||
            channel >= 16 ||
            desiredDeviceChannelVolumes == null ||
            deviceChannelVolumeApplyPending == null ||
            !deviceChannelVolumeApplyPending[channel] ||
            desiredDeviceChannelVolumes[channel] != completedVolume)
        {
            return;
        }

        deviceChannelVolumeApplyPending[channel] = false;
        if (deviceChannelVolumeRetryCounts != null)
        {
            deviceChannelVolumeRetryCounts[channel] = 0;
        }
    }

    /// <summary>
    /// Handles a rejected or unconfirmed channel-volume write; results for a value no longer
    /// desired are ignored. A rejection may be resent once per channel while connected. Otherwise
    /// the channel stops being pending, its volume is requested again, queued messages selected by
    /// RemoveQueuedMessages(20) are dropped, and listeners are notified.
    /// </summary>
    private void RetryOrReconcileDeviceChannelVolume(
        int channel,
        byte requestedVolume,
        string failureReason,
        bool allowApplicationRetry)
    {
        if (channel < 0 ||
            channel >= 16 ||
            desiredDeviceChannelVolumes == null ||
            deviceChannelVolumeApplyPending == null ||
            !deviceChannelVolumeApplyPending[channel] ||
            desiredDeviceChannelVolumes[channel] != requestedVolume)
        {
            return;
        }

        EnsureDesiredDeviceChannelVolumeState();
        SELDEREX.ConnectionManager manager = SELDEREX.ConnectionManager.instance;
        if (allowApplicationRetry &&
            deviceChannelVolumeRetryCounts[channel] < 1 &&
            manager != null && manager.isConnected)
        {
            deviceChannelVolumeRetryCounts[channel]++;
            // The counter goes up before sending, so a resend that fails to send still uses up the
            // single retry.
            if (QuariraAppDeviceSettingsProtocol.SetChannelVolume(manager, channel, requestedVolume, true, true))
            {
                Debug.LogWarning(
                    $"[QuariraPreferencesService] Channel {channel} volume {requestedVolume} was not applied because the {failureReason}; retrying once in the background.");
                return;
            }
        }

        deviceChannelVolumeApplyPending[channel] = false;
        Debug.LogWarning(
            $"[QuariraPreferencesService] Channel {channel} volume {requestedVolume} was not confirmed because the {failureReason}; requesting device readback.");
        if (manager != null && manager.isConnected)
        {
            QuariraAppDeviceSettingsProtocol.RequestChannelVolume(manager, channel);
        }

        int removedTests = MessageQueueManager.RemoveQueuedMessages(20);
        if (removedTests > 0)
        {
            Debug.LogWarning(
                $"[QuariraPreferencesService] Cancelled {removedTests} queued scent test command(s) because the intended channel volume was not confirmed.");
        }
        DeviceSettingsChanged?.Invoke();
    }

    /// <summary>
    /// Stamps the current UTC ticks while any cached value exists, otherwise 0.
    /// </summary>
    private void MarkDeviceSettingsCacheSynced(bool notify = true)
    {
        DeviceSettingsLastSyncedUtcTicks = HasAnyDeviceSettingsCache() ? DateTime.UtcNow.Ticks : 0L;
        if (notify)
        {
            DeviceSettingsChanged?.Invoke();
        }
    }

    /// <summary>
    /// Stored integers that name no QuariraPreferredTransport member return the fallback.
    /// </summary>
    private static QuariraPreferredTransport ReadTransport(string key, QuariraPreferredTransport fallback)
    {
        int raw = PlayerPrefs.GetInt(key, (int)fallback);
        return Enum.IsDefined(typeof(QuariraPreferredTransport), raw) ? (QuariraPreferredTransport)raw : fallback;
    }

    /// <summary>
    /// Zero or less becomes 30, then the value is clamped to 1–60: 0 gives 30, 45 stays 45, and 90
    /// gives 60.
    /// </summary>
    private static int NormalizeSleepTimeoutMinutes(int minutes)
    {
        return Mathf.Clamp(minutes <= 0 ? DefaultSleepTimeoutMinutes : minutes, MinSleepTimeoutMinutes, MaxSleepTimeoutMinutes);
    }

    /// <summary>
    /// 60 displays as "1 hour" and other values as "&lt;n&gt; min", so 15 gives "15 min".
    /// </summary>
    private static string FormatSleepTimeoutMinutes(int minutes)
    {
        int normalizedMinutes = NormalizeSleepTimeoutMinutes(minutes);
        return normalizedMinutes == MaxSleepTimeoutMinutes ? "1 hour" : normalizedMinutes + " min";
    }

    /// <summary>
    /// Null or whitespace becomes an empty string; other values are trimmed.
    /// </summary>
    private static string CleanSavedString(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static string CleanSavedDeviceDisplayName(string value)
    {
        string cleanName = CleanSavedString(value);
        return cleanName.Length <= 6
            ? cleanName
            : cleanName.Substring(0, 6);
    }

    /// <summary>
    /// Undefined values fall back to LastUsed, and Serial stays only while serial transport is
    /// supported.
    /// </summary>
    private QuariraPreferredTransport NormalizePreferredTransport(QuariraPreferredTransport transport)
    {
        if (!Enum.IsDefined(typeof(QuariraPreferredTransport), transport))
        {
            return QuariraPreferredTransport.LastUsed;
        }
        if (transport == QuariraPreferredTransport.Serial && !IsSerialTransportSupported())
        {
            return QuariraPreferredTransport.LastUsed;
        }
        return transport;
    }

    /// <summary>
    /// Same rules, with BLE as the fallback.
    /// </summary>
    private QuariraPreferredTransport NormalizeLastTransport(QuariraPreferredTransport transport)
    {
        if (!Enum.IsDefined(typeof(QuariraPreferredTransport), transport))
        {
            return QuariraPreferredTransport.BLE;
        }
        if (transport == QuariraPreferredTransport.Serial && !IsSerialTransportSupported())
        {
            return QuariraPreferredTransport.BLE;
        }
        return transport;
    }

    /// <summary>
    /// Ticks are stored as strings because PlayerPrefs has no long type; absent or unparseable text
    /// returns the fallback.
    /// </summary>
    private static long ReadLong(string key, long fallback)
    {
        string raw = PlayerPrefs.GetString(key, string.Empty);
        return long.TryParse(raw, out long value) ? value : fallback;
    }

    /// <summary>
    /// An absent key returns the fallback rather than 0.
    /// </summary>
    private static bool ReadBool(string key, bool fallback)
    {
        return PlayerPrefs.HasKey(key) ? PlayerPrefs.GetInt(key, fallback ? 1 : 0) == 1 : fallback;
    }

    /// <summary>
    /// The stored integer is cast first, and then NormalizeAppColorScheme replaces a non-member
    /// with the fallback.
    /// </summary>
    private static QuariraAppColorScheme ReadAppColorScheme(string key, QuariraAppColorScheme fallback)
    {
        return NormalizeAppColorScheme((QuariraAppColorScheme)PlayerPrefs.GetInt(key, (int)fallback), fallback);
    }

    private static QuariraAppColorScheme NormalizeAppColorScheme(QuariraAppColorScheme scheme, QuariraAppColorScheme fallback = QuariraAppColorScheme.MatchSystem)
    {
        return Enum.IsDefined(typeof(QuariraAppColorScheme), scheme) ? scheme : fallback;
    }
}
