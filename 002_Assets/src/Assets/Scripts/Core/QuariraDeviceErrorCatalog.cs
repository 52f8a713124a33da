/*
 * Holds a fixed table of firmware status codes, each mapped to one immutable definition carrying
 * engineering text, customer text, severity, an action route and two behavior flags. A definition
 * can render itself as notification titles and a body. The static catalog fills its dictionary
 * once in its static constructor and rejects duplicates; after that it is only read. TryGet looks
 * codes up, GetOrCreateUnknown covers codes outside the table, and IsReportable and
 * IsDepletedChannelCode classify raw codes. Notification ids built from the prefix parse back to
 * codes, and Validate checks the table against the expected codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// Immutable description of one Quarira 2 firmware status/error code.
/// Customer-facing strings and app behavior are kept in one place so that
/// overlay, pair, Device Settings, notifications, and support reporting
/// remain consistent.
/// </summary>
public sealed class QuariraDeviceErrorDefinition
{
    /// <summary>
    /// Cap on the title part of the compact notification title. Longer titles are cut before this
    /// length, at a word boundary where possible, and end with an ellipsis.
    /// </summary>
    private const int CompactDescriptionMaxCharacters = 18;

    /// <summary>
    /// Every string argument is stored non-null: null text becomes an empty string and a null
    /// severity becomes "warning". The builders below can therefore trim and test values with no
    /// null checks. The two trailing flags default to reportable and toast-eligible.
    /// </summary>
    public QuariraDeviceErrorDefinition(
        int code,
        int firmwarePriority,
        string ledState,
        string engineeringDescription,
        string customerTitle,
        string explanation,
        string recommendedAction,
        string availabilityGuidance,
        string severity,
        string deepLink,
        string actionLabel,
        bool isReportable = true,
        bool toastEligible = true)
    {
        Code = code;
        FirmwarePriority = firmwarePriority;
        LedState = ledState ?? string.Empty;
        EngineeringDescription = engineeringDescription ?? string.Empty;
        CustomerTitle = customerTitle ?? string.Empty;
        Explanation = explanation ?? string.Empty;
        RecommendedAction = recommendedAction ?? string.Empty;
        AvailabilityGuidance = availabilityGuidance ?? string.Empty;
        Severity = severity ?? "warning";
        DeepLink = deepLink ?? string.Empty;
        ActionLabel = actionLabel ?? string.Empty;
        IsReportable = isReportable;
        ToastEligible = toastEligible;
    }

    public int Code { get; }
    public int FirmwarePriority { get; }
    public string LedState { get; }
    public string EngineeringDescription { get; }
    public string CustomerTitle { get; }
    public string Explanation { get; }
    public string RecommendedAction { get; }
    public string AvailabilityGuidance { get; }
    public string Severity { get; }
    public string DeepLink { get; }
    public string ActionLabel { get; }
    public bool IsReportable { get; }
    public bool ToastEligible { get; }

    /// <summary>
    /// True for the sixteen channel-depletion codes, 201 through 216 inclusive. This is the same
    /// range that the catalog's IsDepletedChannelCode tests.
    /// </summary>
    public bool IsDepletedChannel => Code >= 201 && Code <= 216;
    /// <summary>
    /// Maps a depletion code to its 1-based channel, e.g. 205 gives 205 - 201 + 1 = 5. Any code
    /// outside the range gives 0, so callers should test IsDepletedChannel first.
    /// </summary>
    public int DepletedChannelNumber => IsDepletedChannel ? Code - 201 + 1 : 0;

    /// <summary>
    /// Uses the trimmed customer title, or a generic fallback when it is blank, followed by the
    /// code in parentheses, e.g. code 1 gives "Cartridge not detected (Error 1)".
    /// </summary>
    public string BuildNotificationTitle()
    {
        string title = string.IsNullOrWhiteSpace(CustomerTitle)
            ? "Quarira needs attention"
            : CustomerTitle.Trim();
        // Invariant formatting keeps the code as plain ASCII digits whatever the device locale is.
        return title + " (Error " + Code.ToString(CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// Short form that puts the code first and keeps the title within
    /// CompactDescriptionMaxCharacters plus an ellipsis. A blank title falls back to a shorter
    /// generic phrase than the full title uses.
    /// </summary>
    public string BuildCompactNotificationTitle()
    {
        string title = string.IsNullOrWhiteSpace(CustomerTitle)
            ? "Needs attention"
            : CustomerTitle.Trim();

        if (title.Length > CompactDescriptionMaxCharacters)
        {
            // Searches backward from index 17 for the last space, so at most 17 characters are
            // kept. For "Pressure sensor issue" (21 characters) the space at index 15 is found,
            // giving "Error 101: Pressure sensor…". For "Cartridge not detected" the space at 13
            // gives "Error 1: Cartridge not…".
            int safeBreak = title.LastIndexOf(' ', CompactDescriptionMaxCharacters - 1);
            // A missing space (-1) or one before index 8 would leave too little text. In that case
            // the cut falls at a hard 17 characters instead, splitting a word if necessary.
            if (safeBreak < 8)
                safeBreak = CompactDescriptionMaxCharacters - 1;

            // TrimEnd drops whitespace left just before the break, such as the first of two
            // adjacent spaces, so the ellipsis follows a visible character.
            title = title.Substring(0, safeBreak).TrimEnd() + "…";
        }

        // Titles of exactly 18 characters or fewer pass through whole, with no ellipsis.
        return "Error " + Code.ToString(CultureInfo.InvariantCulture) + ": " + title;
    }

    /// <summary>
    /// Joins the explanation, recommended action and availability guidance as separate paragraphs,
    /// skipping blank ones, then appends the LED state last as its own sentence. For code 2 the
    /// availability text is empty, so its body has three paragraphs.
    /// </summary>
    public string BuildNotificationBody()
    {
        StringBuilder builder = new StringBuilder();
        AppendParagraph(builder, Explanation);
        AppendParagraph(builder, RecommendedAction);
        AppendParagraph(builder, AvailabilityGuidance);
        // Skipping a blank LED state avoids emitting the "Device indicator" prefix with nothing
        // after it.
        if (!string.IsNullOrWhiteSpace(LedState))
            AppendParagraph(builder, "Device indicator: " + LedState.Trim() + ".");
        return builder.ToString();
    }

    /// <summary>
    /// Writes the trimmed value and puts a blank line before it only when something is already
    /// written. The body therefore never starts or ends with a separator, and it is an empty string
    /// when every part is blank.
    /// </summary>
    private static void AppendParagraph(StringBuilder builder, string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        if (builder.Length > 0)
            builder.Append("\n\n");
        builder.Append(value.Trim());
    }
}

/// <summary>
/// Canonical Quarira 2 firmware error/status catalog.
/// Light sleep (2) is not reported as an error notification.
/// </summary>
public static class QuariraDeviceErrorCatalog
{
    /// <summary>
    /// Depletion codes are contiguous: channel n uses FirstDepletedChannelCode + n - 1, ending at
    /// 216 for channel 16.
    /// </summary>
    public const int NoCartridgeCode = 1;
    public const int LightSleepCode = 2;
    public const int FirstDepletedChannelCode = 201;
    public const int LastDepletedChannelCode = 216;

    /// <summary>
    /// Route strings stored in a definition's DeepLink. This file only stores them and never
    /// interprets them.
    /// </summary>
    public const string DeviceSettingsRoute = "preferences/device_settings";
    public const string FeedbackRoute = "preferences/feedback";
    public const string ScentLabRoute = "scent_lab";

    /// <summary>
    /// Prefix that TryParseNotificationErrorCode accepts. The rest of the id is read as the code in
    /// hexadecimal.
    /// </summary>
    public const string NotificationEventIdPrefix = "local_device_error_";

    /// <summary>
    /// Keyed by code. Only Register writes to it, during the static constructor; the lookups below
    /// only read it.
    /// </summary>
    private static readonly Dictionary<int, QuariraDeviceErrorDefinition> Definitions =
        new Dictionary<int, QuariraDeviceErrorDefinition>();

    /// <summary>
    /// Runs once, before the class is first used. Register throws on a duplicate code, so a
    /// repeated code here would make the type fail to initialize, and every later access to the
    /// catalog would then throw a TypeInitializationException. Arguments follow the constructor
    /// order: code, firmware priority, LED state, engineering text, customer title, explanation,
    /// action, availability, severity, deep link, action label, then the optional reportable and
    /// toast flags.
    /// </summary>
    static QuariraDeviceErrorCatalog()
    {
        // Codes 1 and 2 are the only registered entries with an empty deep link and action label,
        // so they offer no action route.
        Register(new QuariraDeviceErrorDefinition(
            1, 1,
            "Fast blinking green",
            "Cartridge not inserted",
            "Cartridge not detected",
            "Quarira cannot detect an inserted scent cartridge.",
            "Insert a cartridge, or remove and firmly reinsert the current cartridge.",
            "Scent playback is unavailable until a cartridge is detected.",
            "warning", string.Empty, string.Empty));
        // Light sleep is the only entry registered with isReportable false, and IsReportable(2)
        // and Validate rely on that. It is also not toast-eligible and has no availability text.
        Register(new QuariraDeviceErrorDefinition(
            2, 1,
            "Indicator off",
            "Light Sleep Mode - Connected to Host, LED off, Pump Off",
            "Quarira is sleeping",
            "Quarira entered light sleep while remaining connected to the app.",
            "Wake Quarira when you are ready to use scent playback.",
            string.Empty,
            "info", string.Empty, string.Empty,
            false, false));
        Register(new QuariraDeviceErrorDefinition(
            101, 1,
            "Solid red",
            "Pressure Sensor Read Error",
            "Pressure sensor issue",
            "Quarira could not read its pressure sensor.",
            "Restart Quarira and reconnect it. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            102, 1,
            "Fast blinking red",
            "Pressure not getting to setpoint (leak detected)",
            "Possible pressure leak",
            "Quarira could not reach its expected operating pressure and detected a possible air leak.",
            "Stop scent playback, turn Quarira off, and firmly reseat the cartridge. Restart it once. If the error returns, contact support.",
            "Keep scent playback stopped while this issue remains active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            103, 1,
            "Fast blinking red",
            "Pressure not getting to setpoint (pump not operating)",
            "Pump is not operating",
            "Quarira could not reach its expected operating pressure because the pump did not operate as expected.",
            "Restart Quarira and reconnect it. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            104, 2,
            "Solid red",
            "Pressure Sensor Calibration failure",
            "Pressure calibration issue",
            "Quarira could not complete pressure-sensor calibration.",
            "Restart Quarira on a stable surface and reconnect it. If calibration still fails, contact support.",
            "Scent playback may be unavailable until calibration succeeds.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            105, 3,
            "Fast blinking red",
            "Pressure too high for more than 3 seconds",
            "Pressure is too high",
            "Quarira detected pressure above its expected operating range for more than three seconds.",
            "Stop scent playback and turn Quarira off. Contact support before continuing if the error returns after one restart.",
            "Keep scent playback stopped while this issue remains active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            106, 3,
            "Solid red",
            "Ambient pressure reading too low",
            "Ambient pressure reading is too low",
            "Quarira measured ambient pressure below its expected operating range.",
            "Restart Quarira in a normal indoor environment. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "warning", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            107, 3,
            "Solid red",
            "Ambient pressure reading too high",
            "Ambient pressure reading is too high",
            "Quarira measured ambient pressure above its expected operating range.",
            "Restart Quarira in a normal indoor environment. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "warning", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            108, 1,
            "Solid red",
            "External Flash memory corruption",
            "Device storage issue",
            "Quarira could not read its stored device data reliably.",
            "Restart Quarira once. If the error returns, contact support because the device may require service.",
            "Some device functions may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
        // Entries ending in (true, false) stay reportable but are not toast-eligible. In this
        // table that is 109, 114, 119, 129 to 132 and every depletion code.
        Register(new QuariraDeviceErrorDefinition(
            109, 4,
            "Solid yellow",
            "Log file reached maximum size",
            "Diagnostic log is full",
            "Quarira's internal diagnostic log has reached its storage limit.",
            "Restart Quarira. If this message returns, contact support.",
            "Scent playback may continue, but new diagnostic entries may not be saved.",
            "warning", FeedbackRoute, "Contact Support",
            true, false));
        Register(new QuariraDeviceErrorDefinition(
            110, 1,
            "Slow blinking yellow",
            "EEPROM on cartridge not sensed, but at pressure (Name is \"DEFAULT\")",
            "Cartridge information could not be read",
            "A cartridge appears to be installed, but Quarira could not read its electronic information.",
            "Turn Quarira off, remove and firmly reinsert the cartridge, then restart. If the error returns, contact support.",
            "Scent playback is unavailable until the cartridge is recognized.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            111, 1,
            "Fast blinking yellow",
            "EEPROM on cartridge corrupted",
            "Cartridge information is corrupted",
            "Quarira could not read the cartridge information reliably.",
            "Turn Quarira off, reseat the cartridge, and restart. If the error returns, contact support.",
            "Scent playback is unavailable until a valid cartridge is recognized.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            112, 1,
            "Fast blinking yellow",
            "EEPROM on cartridge is blank (Name is \"BLANK\")",
            "Cartridge is not configured",
            "The cartridge is missing required setup information.",
            "Turn Quarira off, reseat the cartridge, and restart. If the error remains, contact support about a replacement cartridge.",
            "Scent playback is unavailable until a configured cartridge is detected.",
            "error", FeedbackRoute, "Contact Support"));
        // Code 113 is the only entry routed to ScentLabRoute.
        Register(new QuariraDeviceErrorDefinition(
            113, 3,
            "Slow blinking blue",
            "Bluetooth Scent received that is not on the cartridge",
            "Requested scent is unavailable",
            "A connected app or mod requested a scent that is not present on the installed cartridge.",
            "Use a cartridge containing that scent, or choose a different scent.",
            "Other available scents can still be used.",
            "warning", ScentLabRoute, "Open Scent Lab"));
        Register(new QuariraDeviceErrorDefinition(
            114, 4,
            "Slow blinking blue",
            "Bluetooth bad received compression algorithm",
            "Unsupported scent command",
            "A connected app or mod sent scent data using an unsupported compression format.",
            "Update the app, mod, or plugin and try again. Report the issue if it continues.",
            "Other valid scent commands can still be used.",
            "warning", FeedbackRoute, "Report Issue",
            true, false));
        // Codes 115 to 118 and 120 route to DeviceSettingsRoute. Every other registered entry that
        // has a route uses FeedbackRoute, except 113 and the depletion codes.
        Register(new QuariraDeviceErrorDefinition(
            115, 1,
            "Fast blinking blue",
            "Bluetooth connection failed",
            "Bluetooth connection failed",
            "Quarira could not complete its Bluetooth connection.",
            "Open Device Settings and reconnect. Restart Quarira if it is not detected.",
            "Scent playback is unavailable until the connection is restored.",
            "error", DeviceSettingsRoute, "Open Device Settings"));
        Register(new QuariraDeviceErrorDefinition(
            116, 1,
            "Fast blinking blue",
            "Bluetooth Advertising failed",
            "Bluetooth advertising failed",
            "Quarira could not make itself available for Bluetooth discovery.",
            "Restart Quarira, then open Device Settings and reconnect. Contact support if it remains unavailable.",
            "Wireless scent playback is unavailable until advertising is restored.",
            "error", DeviceSettingsRoute, "Open Device Settings"));
        Register(new QuariraDeviceErrorDefinition(
            117, 3,
            "Fast blinking blue",
            "Bluetooth Subscription Handshake Error",
            "Bluetooth setup did not finish",
            "The app and Quarira could not finish setting up Bluetooth notifications.",
            "Disconnect and reconnect from Device Settings. Restart Quarira if the error returns.",
            "Scent playback may be unavailable until setup completes.",
            "warning", DeviceSettingsRoute, "Open Device Settings"));
        Register(new QuariraDeviceErrorDefinition(
            118, 3,
            "Fast blinking blue",
            "Bluetooth MTU handshake Error",
            "Bluetooth packet setup failed",
            "The app and Quarira could not agree on the Bluetooth packet size.",
            "Disconnect and reconnect from Device Settings. Restart Quarira if the error returns.",
            "Scent playback may be unavailable until setup completes.",
            "warning", DeviceSettingsRoute, "Open Device Settings"));
        Register(new QuariraDeviceErrorDefinition(
            119, 4,
            "Slow blinking blue",
            "Bluetooth invalid channel request",
            "Invalid scent channel requested",
            "A connected app or mod requested a scent channel that Quarira does not support.",
            "Update the app, mod, or plugin and report the issue if it continues.",
            "Other valid scent channels can still be used.",
            "warning", FeedbackRoute, "Report Issue",
            true, false));
        Register(new QuariraDeviceErrorDefinition(
            120, 2,
            "Slow blinking blue",
            "Bluetooth invalid data packet",
            "Invalid Bluetooth data received",
            "Quarira received a Bluetooth data packet it could not interpret.",
            "Reconnect from Device Settings. If the error returns, update the app, mod, or plugin and report the issue.",
            "Scent playback may be interrupted until communication is restored.",
            "error", DeviceSettingsRoute, "Open Device Settings"));
        Register(new QuariraDeviceErrorDefinition(
            121, 3,
            "Slow blinking red",
            "Pump cycling too quickly during Idle (more than once every 2 seconds)",
            "Pump is cycling too frequently",
            "Quarira's pump is running more often than expected while idle.",
            "Stop scent playback and restart Quarira once. If the error returns, contact support.",
            "Keep scent playback stopped while this issue remains active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            122, 1,
            "Solid red",
            "GPIO setup Error",
            "Internal hardware setup issue",
            "Quarira could not initialize part of its internal control hardware.",
            "Restart Quarira once. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            123, 1,
            "Solid red",
            "ADC Setup Error",
            "Sensor hardware setup issue",
            "Quarira could not initialize its internal sensor measurement hardware.",
            "Restart Quarira once. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            124, 2,
            "Solid red",
            "ADC Read Error",
            "Internal sensor reading issue",
            "Quarira could not read data from one of its internal sensors.",
            "Restart Quarira once. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            125, 3,
            "Fast blinking red",
            "I2C Mutex is locked",
            "Internal communication is busy",
            "An internal Quarira communication resource remained locked.",
            "Restart Quarira once. If the error returns, contact support.",
            "Scent playback may be interrupted while this issue is active.",
            "warning", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            126, 2,
            "Solid red",
            "I2C Setup Error",
            "Internal communication setup issue",
            "Quarira could not initialize communication with an internal component.",
            "Restart Quarira once. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            127, 1,
            "Solid red",
            "SPI Setup Error",
            "Internal hardware communication issue",
            "Quarira could not initialize a high-speed connection to an internal component.",
            "Restart Quarira once. If the error returns, contact support.",
            "Scent playback may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            128, 2,
            "Fast blinking red",
            "Valve Update Error",
            "Scent valve update failed",
            "Quarira could not update one or more scent valves.",
            "Stop scent playback and restart Quarira once. If the error returns, contact support.",
            "One or more scent channels may not render correctly.",
            "error", FeedbackRoute, "Contact Support"));
        Register(new QuariraDeviceErrorDefinition(
            129, 4,
            "Slow blinking red",
            "Valve Current too low during Firing",
            "Scent valve current is too low",
            "A scent valve used less electrical current than expected during playback.",
            "Stop scent playback and contact support if the error returns.",
            "The affected scent channel may not render correctly.",
            "warning", FeedbackRoute, "Contact Support",
            true, false));
        Register(new QuariraDeviceErrorDefinition(
            130, 4,
            "Slow blinking red",
            "Valve Current too high during Firing",
            "Scent valve current is too high",
            "A scent valve used more electrical current than expected during playback.",
            "Stop scent playback and contact support if the error returns.",
            "Keep scent playback stopped while this issue remains active.",
            "warning", FeedbackRoute, "Contact Support",
            true, false));
        Register(new QuariraDeviceErrorDefinition(
            131, 3,
            "Slow blinking purple",
            "Scent / Mixed scent Name is invalid",
            "Scent mixture name is invalid",
            "A connected app or mod sent a scent-mixture name that Quarira could not interpret.",
            "Update the app, mod, or plugin and report the issue if it continues.",
            "Other valid scent commands can still be used.",
            "warning", FeedbackRoute, "Report Issue",
            true, false));
        Register(new QuariraDeviceErrorDefinition(
            132, 3,
            "Fast blinking purple",
            "Scent Compound not found",
            "Scent compound was not found",
            "A connected app or mod requested a scent compound that Quarira could not find.",
            "Update the app, mod, or scent content and report the issue if it continues.",
            "Other available scents can still be used.",
            "warning", FeedbackRoute, "Report Issue",
            true, false));
        Register(new QuariraDeviceErrorDefinition(
            133, 2,
            "Fast blinking red",
            "Calibration file read/write Error",
            "Calibration data could not be saved",
            "Quarira could not read or save its calibration information.",
            "Restart Quarira and retry calibration. If the error returns, contact support.",
            "Scent playback may be inaccurate until calibration succeeds.",
            "error", FeedbackRoute, "Contact Support"));

        // Generates the sixteen depletion entries instead of listing them: channel 1 becomes code
        // 201 and channel 16 becomes 216. Each entry has its channel number in its texts and
        // shares the same priority, LED state, link, action label and flags.
        for (int channel = 1; channel <= 16; channel++)
        {
            Register(new QuariraDeviceErrorDefinition(
                FirstDepletedChannelCode + channel - 1, 4,
                "Slow blinking green",
                "Scent channel " + channel.ToString() + " is empty (fire count reached max size)",
                "Scent channel " + channel.ToString() + " may be empty",
                "Scent channel " + channel.ToString() + " has reached its expected burst limit.",
                "Replace the cassette to restore that scent channel.",
                "Other non-empty scent channels can still be used.",
                "warning", "https://store.example/products/scent-cassette",
                "Order Cassette",
                true, false));
        }

        // Code 217 sits just past the depletion range, so IsDepletedChannel is false for it.
        Register(new QuariraDeviceErrorDefinition(
            217, 2,
            "Slow blinking white",
            "Battery Sensor Error",
            "Battery sensor issue",
            "Quarira could not read its battery sensor.",
            "Connect Quarira to power and restart it. If the error returns, contact support.",
            "Battery level and charging information may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support"));
    }

    /// <summary>
    /// Enumerates the dictionary's values directly. The order is whatever the dictionary yields,
    /// which its contract does not fix, so callers needing code order must sort.
    /// </summary>
    public static IEnumerable<QuariraDeviceErrorDefinition> All => Definitions.Values;

    /// <summary>
    /// Succeeds only for registered codes. On a miss, definition is null.
    /// </summary>
    public static bool TryGet(int code, out QuariraDeviceErrorDefinition definition)
    {
        return Definitions.TryGetValue(code, out definition);
    }

    /// <summary>
    /// Reverses the notification id format. A null or blank id, or one without the prefix (matched
    /// case-insensitively), returns false with code 0.
    /// </summary>
    public static bool TryParseNotificationErrorCode(string notificationId, out int code)
    {
        code = 0;
        if (string.IsNullOrWhiteSpace(notificationId) ||
            !notificationId.StartsWith(NotificationEventIdPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The remainder is parsed as hexadecimal with no "0x" allowed, e.g.
        // "local_device_error_65" gives 101 and "LOCAL_DEVICE_ERROR_d9" gives 217. An empty or
        // non-hex remainder fails with code 0. The parsed value is not checked against the
        // catalog.
        return int.TryParse(
            notificationId.Substring(NotificationEventIdPrefix.Length),
            NumberStyles.HexNumber,
            CultureInfo.InvariantCulture,
            out code);
    }

    /// <summary>
    /// Never returns null. A registered code returns its shared definition; any other code gets a
    /// fresh generic error definition each call.
    /// </summary>
    public static QuariraDeviceErrorDefinition GetOrCreateUnknown(int code)
    {
        QuariraDeviceErrorDefinition definition;
        if (TryGet(code, out definition))
            return definition;

        // The fallback has priority 0, no LED text, a support route, and the default reportable
        // and toast flags. A negative code is stored as 0, e.g. -5 yields Code 0.
        return new QuariraDeviceErrorDefinition(
            Math.Max(0, code), 0, string.Empty,
            "Unknown firmware status code",
            "Quarira reported an unfamiliar issue",
            "Quarira reported a device condition that this version of the app does not recognize.",
            "Restart Quarira and reconnect it. If the message returns, contact support and provide the error code shown here.",
            "Scent playback may be unavailable while this issue is active.",
            "error", FeedbackRoute, "Contact Support");
    }

    /// <summary>
    /// Zero and negative codes are never reportable. A positive code is reportable unless it is
    /// registered with isReportable false, so an unknown code such as 999 counts as reportable.
    /// Among registered codes, only 2 returns false.
    /// </summary>
    public static bool IsReportable(int code)
    {
        QuariraDeviceErrorDefinition definition;
        return code > 0 && (!TryGet(code, out definition) || definition.IsReportable);
    }

    /// <summary>
    /// Range test on the raw code, matching a definition's IsDepletedChannel without needing a
    /// lookup or a registered entry.
    /// </summary>
    public static bool IsDepletedChannelCode(int code)
    {
        return code >= FirstDepletedChannelCode && code <= LastDepletedChannelCode;
    }

    /// <summary>
    /// Self-check of the table; error is empty only when it returns true. Codes that are registered
    /// but not in the expected list are not flagged.
    /// </summary>
    public static bool Validate(out string error)
    {
        // The 52 codes the catalog must define: 1, 2, 101 to 133, the sixteen depletion codes and
        // 217.
        int[] expectedCodes =
        {
            NoCartridgeCode, LightSleepCode,
            101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 111, 112, 113,
            114, 115, 116, 117, 118, 119, 120, 121, 122, 123, 124, 125, 126,
            127, 128, 129, 130, 131, 132, 133,
            FirstDepletedChannelCode, 202, 203, 204, 205, 206, 207, 208,
            209, 210, 211, 212, 213, 214, 215, LastDepletedChannelCode,
            217
        };

        // Checks codes in list order and stops at the first failure, so error names only one code
        // even if several are wrong.
        foreach (int expectedCode in expectedCodes)
        {
            QuariraDeviceErrorDefinition definition;
            if (!TryGet(expectedCode, out definition))
            {
                error = "Missing error definition for code " + expectedCode.ToString(CultureInfo.InvariantCulture) + ".";
                return false;
            }

            // Only these three texts are required. Blank actions, guidance, LED states or routes
            // still pass.
            if (string.IsNullOrWhiteSpace(definition.CustomerTitle) ||
                string.IsNullOrWhiteSpace(definition.Explanation) ||
                string.IsNullOrWhiteSpace(definition.EngineeringDescription))
            {
                error = "Incomplete error definition for code " + expectedCode.ToString(CultureInfo.InvariantCulture) + ".";
                return false;
            }
        }

        // Both checks go through IsReportable rather than the stored flag alone. For code 2 this
        // also confirms the code-greater-than-zero rule combines correctly with the registered
        // flag.
        if (IsReportable(LightSleepCode))
        {
            error = "Light sleep code 2 must not produce an error notification.";
            return false;
        }

        if (!IsReportable(NoCartridgeCode))
        {
            error = "No-cartridge code 1 must remain reportable through its dedicated notification.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Rejects null and duplicate codes before adding, so each code maps to exactly one definition.
    /// A duplicate throws instead of replacing the earlier entry.
    /// </summary>
    private static void Register(QuariraDeviceErrorDefinition definition)
    {
        if (definition == null)
            throw new ArgumentNullException("definition");
        if (Definitions.ContainsKey(definition.Code))
            throw new InvalidOperationException("Duplicate Quarira device error code " + definition.Code + ".");
        Definitions.Add(definition.Code, definition);
    }
}
