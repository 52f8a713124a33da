namespace SELDEREX.API
{
    /// <summary>
    /// Wire type byte of an ION device message (byte 1 of a frame).
    /// Frame: [0x00][type][len][0x00][len data bytes]. A request carries no data unless noted;
    /// "[ch]" means the data is the channel index (0..15). Multi-byte numbers are big-endian.
    /// Unless noted, a request of type N is answered by a response of type N + 1.
    /// Names used for the same message by different callers are aliases of one value.
    /// The two-byte queue markers {100, n} (see MessageQueueManager) are never sent to the device.
    /// </summary>
    public enum MessageTypes : int
    {
        // Device -> host: ready state [0 = busy, 1 = ready]; sent after each odorant command and in the serial heartbeat.
        DEVICE_READY = 0x01,

        // Firmware version: request -> response [ASCII version, e.g. "3.4.0"].
        FIRMWARE_VERSION_REQUEST = 0x02,
        FirmwareVersionGet = FIRMWARE_VERSION_REQUEST,
        GET_FIRMWARE_VERSION = FIRMWARE_VERSION_REQUEST,
        FirmwareVersion = 0x03,

        // Device name: request -> response [UTF-8 name].
        DEVICE_NAME_REQUEST = 0x04,
        DeviceNameGet = DEVICE_NAME_REQUEST,
        DeviceName = 0x05,

        // Device serial number: request -> response [ASCII serial].
        DEVICE_SERIAL_NUMBER_REQUEST = 0x06,
        DeviceSerialNumberGet = DEVICE_SERIAL_NUMBER_REQUEST,
        DeviceSerialNumber = 0x07,

        // Device (hardware) version: request -> response [ASCII version].
        DEVICE_VERSION_REQUEST = 0x08,
        DeviceVersion = DEVICE_VERSION_REQUEST,
        DEVICE_VERSION_RESPONSE = 0x09,

        // (0x0A is the serial heartbeat delimiter and is not a type.)

        // Set device state [state]: 0x00 = leave app mode (disconnect), 0x01 = BLE app mode, 0x02 = serial mode / wake. No response.
        DEVICE_SET_STATE = 0x0B,
        DeviceStateSet = DEVICE_SET_STATE,

        // Battery: request -> response [raw 0..255] (percent = raw * 100 / 255); also in the serial heartbeat.
        DEVICE_BATTERY_LEVEL_REQUEST = 0x0C,
        BatteryLevelGet = DEVICE_BATTERY_LEVEL_REQUEST,
        DEVICE_BATTERY_LEVEL = 0x0D,
        BatteryLevel = DEVICE_BATTERY_LEVEL,

        // Device state: request -> response [current state byte, as DEVICE_SET_STATE].
        DEVICE_STATE_REQUEST = 0x0E,
        DeviceState = DEVICE_STATE_REQUEST,
        DEVICE_STATE_RESPONSE = 0x0F,

        // Pressure: request -> response [2-byte value].
        DEVICE_GET_PRESSURE_REQUEST = 0x10,
        DEVICE_PRESSURE_RESPONSE = 0x11,

        // Burst (fire) count of a channel: request [ch] -> response [ch, 3-byte count].
        CARTRIDGE_FIRE_COUNT_REQUEST = 0x12,
        BurstCountGet = CARTRIDGE_FIRE_COUNT_REQUEST,
        BurstCount = 0x13,
        CHANNEL_USE = BurstCount,
        TYPE_BURST_VALUE_RP = BurstCount,
        RESPONSE_NOZZLECOUNTS = BurstCount,

        // Odorant commands (play): no response; the device sends DEVICE_READY 0 then 1 around the burst.
        // Data: per command [channel (0xFF = resolve by name)][intensity 0..255][UTF-8 odor name][0x0A]
        // (see SELDEREXMessage.CreateMessage).
        ODORANT_COMMANDS = 0x14,
        Odorant = ODORANT_COMMANDS,
        UpdateOdorant = ODORANT_COMMANDS,
        UpdateScents = ODORANT_COMMANDS,

        // Max bursts (sMaxT) of a channel: request [ch] -> response [0xFF, 3-byte max].
        CARTRIDGE_S_MAX_T_REQUEST = 0x15,
        SMaxT = CARTRIDGE_S_MAX_T_REQUEST,
        IDENTIFY_MAX_BURST_CNT = 0x16,
        RESPONSE_FUELLEVEL = IDENTIFY_MAX_BURST_CNT,

        // Scent (channel) name: request [ch] with 0x17 or 0x18 -> response 0x18 [ch, UTF-8 name].
        // 0x18 is both request and response (callers send and match the same name).
        CARTRIDGE_SCENT_NAMES_REQUEST = 0x17,
        READ_SCENT_NAME = 0x18,
        GET_SCENT_NAME = READ_SCENT_NAME,
        GetScentName = READ_SCENT_NAME,
        TYPE_GET_CHANNEL_NAME = READ_SCENT_NAME,
        TYPE_CHANNEL_NAMES_RP = READ_SCENT_NAME,
        CartridgePackName = READ_SCENT_NAME,
        RESPONSE_CHANNELNAMES = READ_SCENT_NAME,

        // Cartridge fill date: request -> response [ASCII date].
        CARTRIDGE_FILL_DATE_REQUEST = 0x19,
        CartridgeFillDateGet = CARTRIDGE_FILL_DATE_REQUEST,
        CartridgeFillDate = 0x1A,
        READ_CARTRIDGE_FILLDATE = CartridgeFillDate,
        TYPE_FILL_DATE_RP = CartridgeFillDate,
        RESPONSE_PACKFILLDATE = CartridgeFillDate,

        // Cartridge serial number (pack SKU): request -> response [ASCII serial].
        CARTRIDGE_SERIAL_NUMBER_REQUEST = 0x1B,
        CartridgeSerialNumberGet = CARTRIDGE_SERIAL_NUMBER_REQUEST,
        CartridgeSerialNumber = 0x1C,
        READ_CARTRIDGE_SERIAL = CartridgeSerialNumber,
        TYPE_CARTRIDGE_SERIAL_RP = CartridgeSerialNumber,
        RESPONSE_PACKSKU = CartridgeSerialNumber,

        // Cartridge scent pack name: request -> response [UTF-8 name].
        CARTRIDGE_SCENT_PACK_NAME_REQUEST = 0x1D,
        CartridgeScentPackNameGet = CARTRIDGE_SCENT_PACK_NAME_REQUEST,
        CartridgeScentPackName = 0x1E,
        READ_CARTRIDGE_NAME = CartridgeScentPackName,
        TYPE_CARTRIDGE_NAME_RP = CartridgeScentPackName,
        RESPONSE_PACKNAME = CartridgeScentPackName,

        // Cartridge first-use date: request -> response [ASCII date, empty if never used].
        CARTRIDGE_FIRST_USE_DATE_REQUEST = 0x1F,
        CartridgeFirstUseDateGet = CARTRIDGE_FIRST_USE_DATE_REQUEST,
        CartridgeFirstUseDate = 0x20,
        READ_CARTRIDGE_FIRSTUSEDATE = CartridgeFirstUseDate,
        TYPE_FIRST_USE_DATE_RP = CartridgeFirstUseDate,
        RESPONSE_FIRST_USE_DATE = CartridgeFirstUseDate,

        // Manufacturing: cartridge scalar and scent version: request -> response [1 byte] / [ASCII version].
        MFG_CARTRIDGE_SCALAR_REQUEST = 0x21,
        MFG_CARTRIDGE_SCALAR_RESPONSE = 0x22,
        MFG_CARTRIDGE_SCENT_VERSION_REQUEST = 0x23,
        MFG_CARTRIDGE_SCENT_VERSION_RESPONSE = 0x24,

        // Reserved no-op request (no response).
        NO_COMMAND_1 = 0x25,

        // Channel colour: request [ch] -> response of the same type [ch, r, g, b].
        ChannelColor = 0x26,
        CHANNEL_COLOR = ChannelColor,

        // Channel data: request [ch] -> response [ch, 3-byte bursts, 3-byte sMaxT, 3-byte tMaxT, 3-byte frequency].
        ChannelData = 0x27,
        CHANNEL_DATA_RESPONSE = 0x28,

        // tMaxT of a channel: request [ch] -> response [ch, 3-byte value].
        TMaxT = 0x29,
        TMAXT_RESPONSE = 0x2A,

        // Frequency of a channel: request [ch] -> response [ch, 3-byte value].
        Freq = 0x2B,
        FREQ_RESPONSE = 0x2C,

        // Firmware update status: request -> response [status]; 1 = done updating (raises SELDEREXMessage.OnDoneUpdating).
        GetUpdateStatus = 0x2D,
        UPDATE_STATUS_RESPONSE = 0x2E,

        // Enter firmware update (OTA) mode [1]. No response.
        AskOTACommand = 0x2F,

        // Save one CSV formula "name,odor1,int1,odor2,int2,..." (ASCII) -> response [1 = saved] (raises SELDEREXMessage.OnCSVCanUpload).
        DEVICE_SAVE_CSV_FILE = 0x30,
        SET_CSV = DEVICE_SAVE_CSV_FILE,
        CSV_SAVED_RESPONSE = 0x31,

        // Setters (no response unless noted).
        DeviceNameSet = 0x32,                  // [UTF-8 name]
        DeviceSerialNumberSet = 0x33,          // [ASCII serial]
        DEVICE_SET_LED_MODE = 52,              // [mode] (1 = dark)
        DEVICE_SET_LED_BRIGHTNESS = 53,        // [1..100]
        DEVICE_SET_SLEEP_TIMEOUT = 54,         // [0..60 minutes]
        DeviceVersionSet = 0x37,               // [ASCII version]
        CartridgeSerialNumberSet = 0x38,       // [ASCII serial]
        CartridgeFillDateSet = 0x39,           // [ASCII date]
        CartridgeFirstUseDateSet = 0x3A,       // [ASCII date]
        Toggle_SetScentPackName = 0x3B,        // [UTF-8 pack name]
        SetPackName = Toggle_SetScentPackName,

        // Device -> host: error status [error bytes...]; 0x01 = no cartridge, 0x02 = asleep. Empty = no error.
        DEVICE_ERROR_STATUS = 0x3C,

        // Device settings (firmware >= 3.2).
        DEVICE_SET_MASTER_VOLUME = 61,         // legacy [volume]
        DEVICE_MASTER_VOLUME_REQUEST = 62,     // legacy -> 63 [volume]
        DEVICE_MASTER_VOLUME = 63,
        DEVICE_SET_CHANNEL_VOLUME = 64,        // [ch, volume] -> ack 66 [ch, volume, ok]; on 3.2-3.4 legacy muting [16 x 0/1]
        DEVICE_CHANNEL_VOLUME_REQUEST = 65,    // [ch] -> 66 [ch, volume] (legacy: 16 muting bytes)
        DEVICE_CHANNEL_VOLUME = 66,
        DEVICE_LED_MODE_REQUEST = 67,          // -> 68 [mode]
        DEVICE_LED_MODE = 68,
        DEVICE_LED_BRIGHTNESS_REQUEST = 69,    // -> 70 [brightness]
        DEVICE_LED_BRIGHTNESS = 70,
        DEVICE_SLEEP_TIMEOUT_REQUEST = 71,     // -> 72 [minutes]
        DEVICE_SLEEP_TIMEOUT = 72,

        // Channel setters (no response).
        Toggle_SetChannelName = 0x49,          // [ch, UTF-8 name]
        SetTubeName = Toggle_SetChannelName,
        BurstCountSet = 0x4A,                  // [ch, count]
        SMaxTSet = 0x4B,                       // [ch, sMaxT]
        TMaxTSet = 0x4C,                       // [ch, 3-byte tMaxT]
        FreqSet = 0x4D,                        // [ch, 3-byte frequency]
        SetTubeFreq = FreqSet,
    }
}
