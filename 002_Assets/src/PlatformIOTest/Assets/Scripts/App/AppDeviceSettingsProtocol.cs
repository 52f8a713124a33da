/*
 * Builds, queues and parses the byte packets that read and change a connected device's settings:
 * LED mode and brightness, sleep timeout, legacy master volume, and per-channel volume or legacy
 * muting. Every packet has a four-byte header (zero, message type, payload length, zero) followed
 * by its payload. Setters send through QueueIfAllowed, which hands packets to MessageQueueManager
 * only while the connection is live. Two static caches hold the last full channel-volume and
 * muting arrays, so a change to one channel builds on the newest state. ResetTransientState drops
 * both caches.
 */
using System;
using SELDEREX;
using UnityEngine;

internal static class QuariraAppDeviceSettingsProtocol
{
    private const byte DeviceSetLedMode = 52;
    private const byte DeviceSetLedBrightness = 53;
    private const byte DeviceSetSleepTimeout = 54;
    private const byte LegacyDeviceSetMasterVolume = 61;
    private const byte LegacyDeviceMasterVolumeRequest = 62;
    private const byte LegacyDeviceMasterVolumeResponse = 63;
    private const byte DeviceSetChannelVolume = 64;
    private const byte DeviceChannelVolumeRequest = 65;
    private const byte DeviceChannelVolumeResponse = 66;
    /// <summary>
    /// The legacy muting codes reuse 64, 65 and 66, the same values as the channel-volume codes.
    /// The capability checks decide which meaning an outgoing packet carries. TryParseResponse
    /// tells type-66 replies apart by payload length: 2 bytes for a volume, 16 or more for muting.
    /// </summary>
    private const byte LegacyDeviceSetChannelMuting = 64;
    private const byte LegacyDeviceChannelMutingRequest = 65;
    private const byte LegacyDeviceChannelMutingResponse = 66;
    private const byte DeviceLedModeRequest = 67;
    private const byte DeviceLedModeResponse = 68;
    private const byte DeviceLedBrightnessRequest = 69;
    private const byte DeviceLedBrightnessResponse = 70;
    private const byte DeviceSleepTimeoutRequest = 71;
    private const byte DeviceSleepTimeoutResponse = 72;
    /// <summary>
    /// Copy of the last 16-entry muting array that was queued or first reported by the device; null
    /// means SetChannelMuted reseeds it from the preferences snapshot.
    /// </summary>
    private static bool[] lastQueuedChannelMuting;
    /// <summary>
    /// Last known volume for each of the 16 channels. It is updated by every volume set, by
    /// SetChannelVolumes and by each single-channel volume reply; null means the next set reseeds
    /// it.
    /// </summary>
    private static byte[] lastQueuedChannelVolumes;

    /// <summary>
    /// Clearing both caches makes the next channel change start again from the preferences
    /// snapshots instead of from earlier queued values.
    /// </summary>
    public static void ResetTransientState()
    {
        lastQueuedChannelMuting = null;
        lastQueuedChannelVolumes = null;
    }

    /// <summary>
    /// Maps calibration levels to channel volumes after clamping to 1–4: 1→64, 2→128, 3→191, 4→255.
    /// So 0 or a negative level gives 64, and 9 gives 255.
    /// </summary>
    public static byte GetCalibrationChannelVolume(int level)
    {
        switch (Mathf.Clamp(level, 1, 4))
        {
            case 1: return 64;
            case 2: return 128;
            case 3: return 191;
            default: return 255;
        }
    }

    /// <summary>
    /// Returns the calibration level whose volume is nearest. Only a strictly smaller distance
    /// replaces the best, so ties go to the lower level. For example, 96 is 32 from both 64 and 128
    /// and yields 1; 200 is 9 from 191 and yields 3.
    /// </summary>
    public static int GetIntensityLevelForChannelVolume(byte volume)
    {
        var bestLevel = 1;
        var bestDistance = int.MaxValue;

        for (var level = 1; level <= 4; level++)
        {
            var distance = Mathf.Abs(volume - GetCalibrationChannelVolume(level));
            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            bestLevel = level;
        }

        return bestLevel;
    }

    /// <summary>
    /// Turns a channel on or off with whichever mechanism the device supports, preferring
    /// per-channel volume: enabled sends the calibration volume and disabled sends 0. Otherwise it
    /// falls back to legacy muting with muted = !enabled. Returns false when neither mechanism is
    /// supported.
    /// </summary>
    public static bool SetChannelEnabled(ConnectionManager manager, int channel, bool enabled, int calibrationLevel, bool sendIfConnected = true)
    {
        if (QuariraPreferencesService.DeviceSupportsChannelVolume())
        {
            var volume = enabled ? GetCalibrationChannelVolume(calibrationLevel) : (byte)0;
            return SetChannelVolume(manager, channel, volume, sendIfConnected);
        }

        return QuariraPreferencesService.DeviceSupportsLegacyChannelMuting() &&
               SetChannelMuted(manager, channel, !enabled, sendIfConnected);
    }

    public static bool SetChannelEnabled(ConnectionManager manager, int channel, bool enabled, bool sendIfConnected = true)
    {
        // Without a preferences instance the level defaults to 4, which enables the channel at
        // full volume 255.
        var preferences = QuariraPreferencesService.Instance;
        var calibrationLevel = preferences != null ? preferences.CalibrationIntensityLevel : 4;
        return SetChannelEnabled(manager, channel, enabled, calibrationLevel, sendIfConnected);
    }

    public static bool SetChannelMuted(int channel, bool muted, bool sendIfConnected = true)
    {
        return SetChannelMuted(ConnectionManager.instance, channel, muted, sendIfConnected);
    }

    public static bool SetChannelMuted(ConnectionManager manager, int channel, bool muted, bool sendIfConnected = true)
    {
        if (!QuariraPreferencesService.DeviceSupportsLegacyChannelMuting())
        {
            return false;
        }

        if (channel < 0 || channel >= 16)
        {
            Debug.LogWarning($"[QuariraAppDeviceSettingsProtocol] Invalid channel muting index: {channel}");
            return false;
        }

        // Starts from a copy of the last queued array, so changing one channel keeps every other
        // channel's pending state. Working on a copy leaves the cache untouched until
        // SetChannelMuting stores the new array.
        var muting = CloneChannelMuting(lastQueuedChannelMuting);
        if (muting == null)
        {
            var preferences = QuariraPreferencesService.Instance;
            muting = preferences != null ? preferences.GetDeviceChannelMutingSnapshot() : null;
        }

        // A missing or wrongly sized snapshot falls back to all channels unmuted.
        if (muting == null || muting.Length != 16)
        {
            muting = new bool[16];
        }

        muting[channel] = muted;
        // There is no single-channel muting message, so the whole 16-entry array is sent each
        // time.
        return SetChannelMuting(manager, muting, sendIfConnected);
    }

    public static bool SetChannelMuting(bool[] muted, bool sendIfConnected = true)
    {
        return SetChannelMuting(ConnectionManager.instance, muted, sendIfConnected);
    }

    public static bool SetChannelMuting(ConnectionManager manager, bool[] muted, bool sendIfConnected = true)
    {
        if (!QuariraPreferencesService.DeviceSupportsLegacyChannelMuting())
        {
            return false;
        }

        if (muted == null || muted.Length != 16)
        {
            Debug.LogWarning($"[QuariraAppDeviceSettingsProtocol] Channel muting expects exactly {16} entries.");
            return false;
        }

        // The cache is updated before the send checks, so it records the array even when nothing
        // is queued because sendIfConnected is false or the device is offline.
        lastQueuedChannelMuting = CloneChannelMuting(muted);

        // The payload is one byte per channel, 1 for muted and 0 for unmuted; no reply is awaited.
        var buffer = new byte[16];
        for (var i = 0; i < 16; ++i)
        {
            buffer[i] = muted[i] ? (byte)1 : (byte)0;
        }

        return QueueIfAllowed(manager, CreatePayloadMessage(LegacyDeviceSetChannelMuting, buffer), sendIfConnected, false);
    }

    public static bool SetChannelVolume(ConnectionManager manager, int channel, byte volume, bool sendIfConnected = true, bool prioritize = false)
    {
        if (!QuariraPreferencesService.DeviceSupportsChannelVolume())
        {
            return false;
        }

        if (channel < 0 || channel >= 16)
        {
            Debug.LogWarning($"[QuariraAppDeviceSettingsProtocol] Invalid channel volume index: {channel}");
            return false;
        }

        // Seeds the cache from the preferences snapshot, or with 255 for every channel when no
        // valid snapshot exists, so untouched channels read as full volume.
        if (lastQueuedChannelVolumes == null || lastQueuedChannelVolumes.Length != 16)
        {
            var preferences = QuariraPreferencesService.Instance;
            lastQueuedChannelVolumes = preferences != null ? preferences.GetDeviceChannelVolumeSnapshot() : null;
            if (lastQueuedChannelVolumes == null || lastQueuedChannelVolumes.Length != 16)
            {
                lastQueuedChannelVolumes = new byte[16];
                for (var i = 0; i < lastQueuedChannelVolumes.Length; ++i)
                {
                    lastQueuedChannelVolumes[i] = 255;
                }
            }
        }

        // The cache takes the new value even if the packet is not queued below.
        lastQueuedChannelVolumes[channel] = volume;
        // This guard matches QueueIfAllowed's send conditions, so queued volume-set entries for
        // this channel are removed only when a replacement is about to be queued.
        if (sendIfConnected && manager != null && manager.isConnected && Application.isPlaying && manager.isActiveAndEnabled)
        {
            MessageQueueManager.RemoveQueuedMessages(DeviceSetChannelVolume, (byte)channel);
        }

        // The payload is [channel, volume] and the reply is expected as type 66. Setting
        // prioritize queues the packet with AddNext instead of Add.
        return QueueIfAllowed(manager, CreatePayloadMessage(DeviceSetChannelVolume, new[] { (byte)channel, volume }), sendIfConnected, true, DeviceChannelVolumeResponse, prioritize);
    }

    public static bool SetChannelVolumes(ConnectionManager manager, byte[] volumes, bool sendIfConnected = true)
    {
        if (!QuariraPreferencesService.DeviceSupportsChannelVolume())
        {
            return false;
        }

        if (volumes == null || volumes.Length != 16)
        {
            Debug.LogWarning($"[QuariraAppDeviceSettingsProtocol] Channel volumes expect exactly {16} entries.");
            return false;
        }

        // The cache is replaced with a copy first. Each SetChannelVolume call below then writes
        // the same value again and queues one message per channel, 16 in all.
        lastQueuedChannelVolumes = new byte[16];
        Array.Copy(volumes, lastQueuedChannelVolumes, volumes.Length);

        var queued = false;
        for (var i = 0; i < volumes.Length; ++i)
        {
            queued |= SetChannelVolume(manager, i, volumes[i], sendIfConnected);
        }

        // True if at least one channel was queued.
        return queued;
    }

    public static bool RequestChannelMuting()
    {
        return RequestChannelMuting(ConnectionManager.instance);
    }

    public static bool RequestChannelMuting(ConnectionManager manager)
    {
        if (!QuariraPreferencesService.DeviceSupportsLegacyChannelMuting())
        {
            return false;
        }

        // An empty type-65 request that waits for a reply without naming the reply's type.
        return QueueIfAllowed(manager, CreateRequestMessage(LegacyDeviceChannelMutingRequest), true, true);
    }

    public static bool RequestLegacyMasterVolume(ConnectionManager manager)
    {
        if (!QuariraPreferencesService.DeviceSupportsLegacyMasterVolume())
        {
            return false;
        }

        return QueueIfAllowed(manager, CreateRequestMessage(LegacyDeviceMasterVolumeRequest), true, true);
    }

    public static bool NormalizeLegacyMasterVolume(ConnectionManager manager, bool sendIfConnected = true)
    {
        if (!QuariraPreferencesService.DeviceSupportsLegacyMasterVolume())
        {
            return false;
        }

        // Sets the legacy master volume byte to 100, with no reply awaited.
        return QueueIfAllowed(manager, CreateSingleByteMessage(LegacyDeviceSetMasterVolume, 100), sendIfConnected, false);
    }

    public static bool RequestChannelVolume(ConnectionManager manager, int channel)
    {
        if (!QuariraPreferencesService.DeviceSupportsChannelVolume())
        {
            return false;
        }

        if (channel < 0 || channel >= 16)
        {
            Debug.LogWarning($"[QuariraAppDeviceSettingsProtocol] Invalid channel volume request index: {channel}");
            return false;
        }

        // Shares type 65 with the muting request but carries the channel as a one-byte payload.
        return QueueIfAllowed(manager, CreatePayloadMessage(DeviceChannelVolumeRequest, new[] { (byte)channel }), true, true);
    }

    public static bool SetLedDarkMode(bool darkMode, bool sendIfConnected = true)
    {
        return SetLedDarkMode(ConnectionManager.instance, darkMode, sendIfConnected);
    }

    public static bool SetLedDarkMode(ConnectionManager manager, bool darkMode, bool sendIfConnected = true)
    {
        // Dark mode is sent as 1, otherwise 0.
        return QueueIfAllowed(manager, CreateSingleByteMessage(DeviceSetLedMode, darkMode ? (byte)1 : (byte)0), sendIfConnected, false);
    }

    public static bool RequestLedMode()
    {
        return RequestLedMode(ConnectionManager.instance);
    }

    public static bool RequestLedMode(ConnectionManager manager)
    {
        return QueueIfAllowed(manager, CreateRequestMessage(DeviceLedModeRequest), true, true);
    }

    public static bool SetLedBrightnessPercent(int percent, bool sendIfConnected = true)
    {
        return SetLedBrightnessPercent(ConnectionManager.instance, percent, sendIfConnected);
    }

    public static bool SetLedBrightnessPercent(ConnectionManager manager, int percent, bool sendIfConnected = true)
    {
        // Brightness is clamped to 1–100 before the byte cast, so 0 sends 1 and 150 sends 100.
        var clamped = Mathf.Clamp(percent, 1, 100);
        return QueueIfAllowed(manager, CreateSingleByteMessage(DeviceSetLedBrightness, (byte)clamped), sendIfConnected, false);
    }

    public static bool RequestLedBrightness()
    {
        return RequestLedBrightness(ConnectionManager.instance);
    }

    public static bool RequestLedBrightness(ConnectionManager manager)
    {
        return QueueIfAllowed(manager, CreateRequestMessage(DeviceLedBrightnessRequest), true, true);
    }

    public static bool SetSleepTimeoutMinutes(int minutes, bool sendIfConnected = true)
    {
        return SetSleepTimeoutMinutes(ConnectionManager.instance, minutes, sendIfConnected);
    }

    public static bool SetSleepTimeoutMinutes(ConnectionManager manager, int minutes, bool sendIfConnected = true)
    {
        // Clamped to 0–60 minutes, so 90 sends 60 and a negative value sends 0.
        var clamped = Mathf.Clamp(minutes, 0, 60);
        return QueueIfAllowed(manager, CreateSingleByteMessage(DeviceSetSleepTimeout, (byte)clamped), sendIfConnected, false);
    }

    public static bool RequestSleepTimeout()
    {
        return RequestSleepTimeout(ConnectionManager.instance);
    }

    public static bool RequestSleepTimeout(ConnectionManager manager)
    {
        return QueueIfAllowed(manager, CreateRequestMessage(DeviceSleepTimeoutRequest), true, true);
    }

    public static bool SetAppType(bool internalApp, bool sendIfConnected = true)
    {
        // Sends the LED mode message with internalApp as its flag, so it produces the same bytes
        // as SetLedDarkMode.
        return SetLedDarkMode(ConnectionManager.instance, internalApp, sendIfConnected);
    }

    /// <summary>
    /// Returns false, with response left at default, when any of these holds: the packet is null or
    /// short, the fourth byte is nonzero, the payload length exceeds the packet, the payload is too
    /// short for its type, or the type is unknown. Single-value replies read their value from byte
    /// 4.
    /// </summary>
    public static bool TryParseResponse(byte[] packet, out QuariraAppDeviceSettingResponse response)
    {
        response = default;
        if (packet == null || packet.Length < 4 || packet[3] != 0)
        {
            return false;
        }

        var payloadLength = packet[2];
        if (packet.Length < 4 + payloadLength)
        {
            return false;
        }

        var messageType = packet[1];
        switch (messageType)
        {
            case LegacyDeviceMasterVolumeResponse:
                if (payloadLength < 1)
                {
                    return false;
                }

                response.Kind = QuariraAppDeviceSettingKind.LegacyMasterVolume;
                response.IntValue = packet[4];
                return true;

            case DeviceChannelVolumeResponse:
                // A two-byte type-66 payload is a channel-volume reply [channel, volume]. Payloads
                // of 16 or more bytes are read as the legacy muting array, and payloads of 1 or
                // 3–15 bytes are rejected.
                if (payloadLength == 2)
                {
                    response.Kind = QuariraAppDeviceSettingKind.ChannelVolume;
                    response.ChannelIndex = packet[4];
                    response.IntValue = packet[5];
                    // The reported volume is written into the cache, which is seeded with 255 per
                    // channel when absent (not from preferences), so the cache tracks what the
                    // device reports.
                    if (lastQueuedChannelVolumes == null || lastQueuedChannelVolumes.Length != 16)
                    {
                        lastQueuedChannelVolumes = new byte[16];
                        for (var i = 0; i < lastQueuedChannelVolumes.Length; ++i)
                        {
                            lastQueuedChannelVolumes[i] = 255;
                        }
                    }
                    if (response.ChannelIndex >= 0 && response.ChannelIndex < lastQueuedChannelVolumes.Length)
                    {
                        lastQueuedChannelVolumes[response.ChannelIndex] = (byte)response.IntValue;
                    }
                    return true;
                }

                if (payloadLength < 16)
                {
                    return false;
                }

                response.Kind = QuariraAppDeviceSettingKind.ChannelMuting;
                response.ChannelMuting = new bool[16];
                for (var i = 0; i < response.ChannelMuting.Length; ++i)
                {
                    response.ChannelMuting[i] = packet[4 + i] != 0;
                }
                // A muting reply seeds the cache only when it is empty, so it never overwrites an
                // array already queued locally.
                if (lastQueuedChannelMuting == null)
                {
                    lastQueuedChannelMuting = CloneChannelMuting(response.ChannelMuting);
                }
                return true;

            case DeviceLedModeResponse:
                if (payloadLength < 1)
                {
                    return false;
                }

                response.Kind = QuariraAppDeviceSettingKind.LedMode;
                response.BoolValue = packet[4] != 0;
                return true;

            case DeviceLedBrightnessResponse:
                if (payloadLength < 1)
                {
                    return false;
                }

                response.Kind = QuariraAppDeviceSettingKind.LedBrightness;
                response.IntValue = packet[4];
                return true;

            case DeviceSleepTimeoutResponse:
                if (payloadLength < 1)
                {
                    return false;
                }

                response.Kind = QuariraAppDeviceSettingKind.SleepTimeout;
                response.IntValue = packet[4];
                return true;
        }

        return false;
    }

    /// <summary>
    /// Accepts only an exact channel-volume set packet: at least six bytes, type 64, payload length
    /// 2 and a zero fourth byte. The channel comes from a byte, so it is never negative; channels
    /// 16–255 still fill the outputs but return false.
    /// </summary>
    public static bool TryParseChannelVolumeSetRequest(byte[] packet, out int channel, out byte volume)
    {
        channel = -1;
        volume = 0;
        if (packet == null || packet.Length < 6 || packet[1] != DeviceSetChannelVolume ||
            packet[2] != 2 || packet[3] != 0)
        {
            return false;
        }

        channel = packet[4];
        volume = packet[5];
        return channel >= 0 && channel < 16;
    }

    /// <summary>
    /// Matches a queued volume-set request with the device's type-66 reply, and the reply's payload
    /// length chooses the form. A 1-byte payload is a status, and the requested volume is taken as
    /// applied. A 2-byte payload is [channel, applied volume], successful when the channel matches.
    /// Three or more bytes add a status byte that must also be nonzero. For example, request
    /// [0,64,2,0,3,200] and reply [0,66,3,0,3,180,1] give channel 3, requested 200, applied 180 and
    /// success true.
    /// </summary>
    public static bool TryParseChannelVolumeSetAcknowledgement(
        byte[] request,
        byte[] response,
        out int channel,
        out byte requestedVolume,
        out byte appliedVolume,
        out bool success)
    {
        appliedVolume = 0;
        success = false;
        if (!TryParseChannelVolumeSetRequest(request, out channel, out requestedVolume) ||
            response == null || response.Length < 5 ||
            response[1] != DeviceChannelVolumeResponse || response[3] != 0)
        {
            return false;
        }

        var payloadLength = response[2];
        if (payloadLength < 1 || response.Length < 4 + payloadLength)
        {
            return false;
        }

        if (payloadLength == 1)
        {
            appliedVolume = requestedVolume;
            success = response[4] != 0;
            return true;
        }

        var responseChannel = response[4];
        appliedVolume = response[5];
        if (payloadLength == 2)
        {
            success = responseChannel == channel;
            return true;
        }

        success = responseChannel == channel && response[6] != 0;
        return true;
    }

    /// <summary>
    /// Queues the packet only when sending is wanted, the manager is connected, playing, active and
    /// enabled, and the packet is non-empty; otherwise nothing is queued and false is returned.
    /// True means queued, not delivered. Packets with no reply use AddWithoutResponse. Packets with
    /// a reply type use Add, or AddNext when prioritized. Packets with a reply but no type use
    /// Add(packet).
    /// </summary>
    private static bool QueueIfAllowed(ConnectionManager manager, byte[] packet, bool sendIfConnected, bool expectsResponse, int expectedResponseType = -1, bool prioritize = false)
    {
        if (!sendIfConnected || manager == null || !manager.isConnected || !Application.isPlaying || !manager.isActiveAndEnabled || packet == null || packet.Length == 0)
        {
            return false;
        }

        if (expectsResponse)
        {
            if (expectedResponseType >= 0)
            {
                if (prioritize)
                {
                    MessageQueueManager.AddNext(packet, (byte)expectedResponseType);
                }
                else
                {
                    MessageQueueManager.Add(packet, (byte)expectedResponseType);
                }
            }
            else
            {
                MessageQueueManager.Add(packet);
            }
        }
        else
        {
            MessageQueueManager.AddWithoutResponse(packet);
        }

        return true;
    }

    /// <summary>
    /// Returns null for anything but a 16-entry array, so callers treat a bad cache the same as no
    /// cache.
    /// </summary>
    private static bool[] CloneChannelMuting(bool[] source)
    {
        if (source == null || source.Length != 16)
        {
            return null;
        }

        var clone = new bool[source.Length];
        Array.Copy(source, clone, source.Length);
        return clone;
    }

    /// <summary>
    /// A four-byte header with zero payload length.
    /// </summary>
    private static byte[] CreateRequestMessage(byte messageType)
    {
        return new byte[] { (byte)0, messageType, (byte)0, (byte)0 };
    }

    /// <summary>
    /// A header with payload length 1, followed by the value.
    /// </summary>
    private static byte[] CreateSingleByteMessage(byte messageType, byte value)
    {
        return new byte[] { (byte)0, messageType, (byte)1, (byte)0, value };
    }

    /// <summary>
    /// The header is [0, type, payload length, 0], and a null payload gives a bare header. The
    /// length is a single byte, so payloads must stay at or below 255 bytes; callers here send at
    /// most 16.
    /// </summary>
    private static byte[] CreatePayloadMessage(byte messageType, byte[] payload)
    {
        var bytes = payload ?? Array.Empty<byte>();
        var buffer = new byte[4 + bytes.Length];
        buffer[0] = (byte)0;
        buffer[1] = messageType;
        buffer[2] = (byte)bytes.Length;
        buffer[3] = (byte)0;
        Array.Copy(bytes, 0, buffer, 4, bytes.Length);
        return buffer;
    }

}
