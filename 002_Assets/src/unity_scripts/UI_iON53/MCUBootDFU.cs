/*
 * PerformDFU drives the update as a coroutine, and every request goes through Exchange. Exchange
 * writes one frame and polls until HandleSmpResponse, hooked to
 * ConnectionManager.OnFirmwareUpdateResponse, stores a reply whose sequence byte matches
 * awaitedSequence. Exchange returns its outcome through exchangeResponse and exchangeError, which
 * PerformDFU reads right after each yield. Results leave only through the static events, and Fail
 * ends each failed run with OnDfuFinished(false). Every exit of PerformDFU, including each Fail,
 * calls StopListening.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using SELDEREX;
using UnityEngine;

// Firmware update over MCUboot's SMP (Simple Management Protocol) on the device's SMP GATT characteristic.
// Each SMP frame is an 8-byte header (op, flags, length BE16, group BE16, sequence, command id) followed by a
// CBOR map. The image goes up in chunks (image group 1, upload command 1); the device answers each chunk with
// rc and the offset it wants next. Then the new image is confirmed (image group 1, state command 0) and the
// device is reset (OS group 0, reset command 5) so that MCUboot swaps to it.
public class MCUBootDFU : MonoBehaviour
{
    /// <summary>
    /// The same service and characteristic pair is used to subscribe, to query the write size and
    /// for every send.
    /// </summary>
    public const string SmpServiceUuid = "8d53dc1d-1db7-4cd3-868b-8a527460aa84";
    public const string SmpCharacteristicUuid = "da2e7828-fbce-4e01-ae9e-261174997c48";

    private const byte OpWrite = 2;
    private const byte OpWriteResponse = 3;
    private const ushort GroupOs = 0;
    private const ushort GroupImage = 1;
    private const byte CommandImageState = 0;
    private const byte CommandImageUpload = 1;
    private const byte CommandOsReset = 5;
    private const int SmpHeaderSize = 8;
    private const int DefaultWritePayloadBytes = 244;
    private const uint ImageMagic = 0x96f3b83d;
    private const ushort TlvInfoMagic = 0x6907;
    private const ushort ProtectedTlvInfoMagic = 0x6908;
    private const ushort TlvSha256 = 0x10;

    /// <summary>
    /// Set by the first instance to wake. Later instances leave it alone, and it clears only when
    /// that same instance is destroyed.
    /// </summary>
    public static MCUBootDFU Instance { get; private set; }

    public static event Action<float> OnDfuProgress;
    public static event Action<bool> OnDfuFinished;
    public static event Action<string> OnDfuFailed;
    public static event Action OnDfuRestartRequested;

    [SerializeField, Min(0.1f)] private float responseTimeoutSeconds = 5f;
    /// <summary>
    /// Used twice: as the resend count inside Exchange and as the number of non-advancing upload
    /// replies tolerated.
    /// </summary>
    [SerializeField, Min(0)] private int retriesPerFrame = 2;
    [SerializeField] private bool verboseLogging = false;

    private ConnectionManager listeningManager;
    /// <summary>
    /// A byte, so ++ wraps from 255 to 0 and sequence numbers repeat every 256 frames.
    /// </summary>
    private byte nextSequence;
    /// <summary>
    /// -1 can never equal a reply's sequence byte (0 to 255), so while it holds, every reply is
    /// dropped.
    /// </summary>
    private int awaitedSequence = -1;
    private byte[] receivedResponse;
    private byte[] exchangeResponse;
    private string exchangeError;

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
    }

    private void OnDestroy()
    {
        StopListening();
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public IEnumerator PerformDFU(byte[] firmware)
    {
        if (firmware == null || firmware.Length == 0)
        {
            Fail("Firmware image is empty.");
            yield break;
        }

        ConnectionManager manager = ConnectionManager.instance;
        if (manager == null || !manager.IsBleConnected)
        {
            Fail("No device connected over Bluetooth; the firmware update needs BLE.");
            yield break;
        }

        StartListening(manager);
        manager.SubscribeToCharacteristic(SmpServiceUuid, SmpCharacteristicUuid);

        byte[] fileHash = ComputeSha256(firmware);
        // An image without a readable SHA-256 TLV falls back to the whole-file hash, which is the
        // same hash sent with each upload chunk.
        byte[] imageHash = ReadImageHash(firmware) ?? fileHash;
        int maxPayload = manager.TryGetMaxBleWritePayloadBytes(SmpServiceUuid, SmpCharacteristicUuid, out int reported)
            ? reported
            : DefaultWritePayloadBytes;

        Debug.Log($"[MCUBootDFU] Uploading {firmware.Length} bytes in frames of up to {maxPayload} bytes.");
        RaiseProgress(0f);

        // offset follows whatever the device asks for next, not the length just sent. The device
        // can therefore make the host resend a chunk or skip ahead within the image.
        int offset = 0;
        int stalledFrames = 0;
        while (offset < firmware.Length)
        {
            yield return Exchange(manager, GroupImage, CommandImageUpload, BuildUploadBody(firmware, offset, fileHash, maxPayload), retriesPerFrame);
            if (exchangeResponse == null)
            {
                Fail(exchangeError);
                yield break;
            }

            (int rc, int nextOffset, string error) = CBORReader.ParseImageUploadResponse(exchangeResponse);
            if (rc != 0)
            {
                Fail($"Device rejected the image at offset {offset}: {error}");
                yield break;
            }

            if (nextOffset < 0 || nextOffset > firmware.Length)
            {
                Fail($"Device asked for offset {nextOffset}, outside the {firmware.Length}-byte image.");
                yield break;
            }

            // Any reply that does not move forward counts as stalled, and a forward one resets the
            // count. With retriesPerFrame at 2, the third non-advancing reply in a row fails the
            // update.
            stalledFrames = nextOffset > offset ? 0 : stalledFrames + 1;
            if (stalledFrames > retriesPerFrame)
            {
                Fail($"Image upload stalled at offset {offset}.");
                yield break;
            }

            offset = nextOffset;
            RaiseProgress((float)offset / firmware.Length);
        }

        yield return Exchange(manager, GroupImage, CommandImageState, CBORWriter.BuildImageConfirmRequest(imageHash), retriesPerFrame);
        if (exchangeResponse == null)
        {
            Fail(exchangeError);
            yield break;
        }

        (int stateRc, string stateError) = CBORReader.ParseSimpleResponse(exchangeResponse);
        if (stateRc != 0)
        {
            Fail("Device refused to confirm the new image: " + stateError);
            yield break;
        }

        // Raised after the confirm succeeds and before the reset is sent.
        OnDfuRestartRequested?.Invoke();

        // The device may reboot before its answer to the reset arrives, so only an explicit error fails here.
        yield return Exchange(manager, GroupOs, CommandOsReset, CBORWriter.BuildResetRequest(), 0);
        if (exchangeResponse != null)
        {
            (int resetRc, string resetError) = CBORReader.ParseSimpleResponse(exchangeResponse);
            if (resetRc != 0)
            {
                Fail("Device refused to restart: " + resetError);
                yield break;
            }
        }

        StopListening();
        Debug.Log("[MCUBootDFU] Firmware uploaded and confirmed; device is restarting.");
        RaiseProgress(1f);
        OnDfuFinished?.Invoke(true);
    }

    /// <summary>
    /// Makes retries + 1 attempts, each with a fresh sequence byte so that a late reply to an
    /// earlier attempt is ignored. With the defaults that is 3 tries and up to 15 s. unscaledTime
    /// keeps Time.timeScale from stretching the wait, and a lost connection ends the exchange at
    /// once without retrying.
    /// </summary>
    private IEnumerator Exchange(ConnectionManager manager, ushort group, byte command, byte[] body, int retries)
    {
        exchangeResponse = null;
        exchangeError = null;
        for (int attempt = 0; attempt <= retries; attempt++)
        {
            byte sequence = nextSequence++;
            awaitedSequence = sequence;
            receivedResponse = null;
            manager.Send(BuildFrame(group, command, sequence, body), SmpServiceUuid, SmpCharacteristicUuid);

            float deadline = Time.unscaledTime + responseTimeoutSeconds;
            while (receivedResponse == null && Time.unscaledTime < deadline)
            {
                if (manager == null || !manager.isConnected)
                {
                    awaitedSequence = -1;
                    exchangeError = "Device disconnected during the firmware update.";
                    yield break;
                }
                yield return null;
            }

            if (receivedResponse != null)
            {
                awaitedSequence = -1;
                exchangeResponse = receivedResponse;
                yield break;
            }

            if (verboseLogging)
            {
                Debug.LogWarning($"[MCUBootDFU] No answer to group {group} command {command} (attempt {attempt + 1}).");
            }
        }

        awaitedSequence = -1;
        exchangeError = $"Device did not answer SMP group {group} command {command}.";
    }

    /// <summary>
    /// Accepts a notification only if it is at least a full header, its op byte is a write response
    /// and its sequence byte matches; group and command are not checked.
    /// </summary>
    private void HandleSmpResponse(byte[] data)
    {
        if (data == null || data.Length < SmpHeaderSize || data[0] != OpWriteResponse || data[6] != awaitedSequence)
        {
            return;
        }

        receivedResponse = data;
    }

    /// <summary>
    /// Body length and group are written big-endian: for a 300-byte body, frame[2] is 1 and
    /// frame[3] is 44.
    /// </summary>
    private static byte[] BuildFrame(ushort group, byte command, byte sequence, byte[] body)
    {
        byte[] frame = new byte[SmpHeaderSize + body.Length];
        frame[0] = OpWrite;
        frame[1] = 0;
        frame[2] = (byte)(body.Length >> 8);
        frame[3] = (byte)body.Length;
        frame[4] = (byte)(group >> 8);
        frame[5] = (byte)group;
        frame[6] = sequence;
        frame[7] = command;
        Buffer.BlockCopy(body, 0, frame, SmpHeaderSize, body.Length);
        return frame;
    }

    // The largest chunk whose whole frame still fits in one write.
    private static byte[] BuildUploadBody(byte[] firmware, int offset, byte[] fileHash, int maxPayload)
    {
        // Starts from the space left after the header, then shrinks by the overshoot until the
        // CBOR body fits, since the offset, total length and hash are encoded around the chunk.
        // Example with maxPayload 244: a 236-byte chunk whose body comes out at 300 bytes
        // overshoots by 64, so the next try is 172. At a 1-byte chunk it returns even if the frame
        // is still too large.
        int chunkLength = Math.Max(1, Math.Min(firmware.Length - offset, maxPayload - SmpHeaderSize));
        while (true)
        {
            byte[] chunk = new byte[chunkLength];
            Buffer.BlockCopy(firmware, offset, chunk, 0, chunkLength);
            byte[] body = CBORWriter.BuildImageUploadRequest(offset, chunk, firmware.Length, fileHash);
            int excess = SmpHeaderSize + body.Length - maxPayload;
            if (excess <= 0 || chunkLength == 1)
            {
                return body;
            }
            chunkLength = Math.Max(1, chunkLength - excess);
        }
    }

    // MCUboot's own image hash (the SHA-256 TLV after the image), which the image state command names.
    private static byte[] ReadImageHash(byte[] image)
    {
        // A too-short image or a wrong magic value returns null, which PerformDFU replaces with
        // the file hash.
        if (image.Length < 32 || BitConverter.ToUInt32(image, 0) != ImageMagic)
        {
            return null;
        }

        // In the MCUboot header, offset 8 holds the header size and offset 12 the image body size,
        // so their sum is where the TLV area starts. A protected TLV block found there is skipped
        // using its total length.
        int position = BitConverter.ToUInt16(image, 8) + (int)BitConverter.ToUInt32(image, 12);
        if (position + 4 <= image.Length && BitConverter.ToUInt16(image, position) == ProtectedTlvInfoMagic)
        {
            position += BitConverter.ToUInt16(image, position + 2);
        }

        if (position + 4 > image.Length || BitConverter.ToUInt16(image, position) != TlvInfoMagic)
        {
            return null;
        }

        // Each entry is a 4-byte type-and-length header followed by its data. The walk is clamped
        // to the image end and returns the first 32-byte SHA-256 entry.
        int end = Math.Min(image.Length, position + BitConverter.ToUInt16(image, position + 2));
        for (position += 4; position + 4 <= end;)
        {
            int type = BitConverter.ToUInt16(image, position);
            int length = BitConverter.ToUInt16(image, position + 2);
            if (type == TlvSha256 && length == 32 && position + 4 + length <= end)
            {
                byte[] hash = new byte[32];
                Buffer.BlockCopy(image, position + 4, hash, 0, 32);
                return hash;
            }
            position += 4 + length;
        }

        return null;
    }

    private static byte[] ComputeSha256(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return sha.ComputeHash(data);
        }
    }

    private void StartListening(ConnectionManager manager)
    {
        StopListening();
        listeningManager = manager;
        listeningManager.OnFirmwareUpdateResponse += HandleSmpResponse;
    }

    private void StopListening()
    {
        if (listeningManager != null)
        {
            listeningManager.OnFirmwareUpdateResponse -= HandleSmpResponse;
        }
        listeningManager = null;
        awaitedSequence = -1;
    }

    private static void RaiseProgress(float progress)
    {
        OnDfuProgress?.Invoke(Mathf.Clamp01(progress));
    }

    /// <summary>
    /// Listeners get the error text first and then OnDfuFinished(false), matching
    /// OnboardingDfuController's handlers, which store the text and then the finished flag.
    /// </summary>
    private void Fail(string error)
    {
        StopListening();
        Debug.LogWarning("[MCUBootDFU] Firmware update failed: " + error);
        OnDfuFailed?.Invoke(error);
        OnDfuFinished?.Invoke(false);
    }
}
