/*
 * Turns outgoing requests into frames and splits incoming byte buffers back into frames.
 * CreateMessage puts an optional channel byte in front of the data, caps the data at 255 bytes and
 * writes the 4-byte header. For ODORANT_COMMANDS sent without data, it encodes the commands held
 * by OdorantManager.instance, looking up each odor's channel in channelNames. ReceiveMessage fills
 * that same table as READ_SCENT_NAME frames arrive, so channels can only be resolved after the
 * device has reported its names. Every received frame first raises its typed event and then goes
 * to MessageQueueManager.HandleResponse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.Events;

namespace SELDEREX.API
{
    /// <summary>
    /// Builds and parses device frames: [0x00][type][len][0x00][len data bytes] (see MessageTypes).
    /// Received frames raise the typed events below and then go to MessageQueueManager (OnHandleResponse).
    /// </summary>
    public static class SELDEREXMessage
    {
        public const byte FrameStart = 0x00;
        public const int HeaderLength = 4;
        /// <summary>
        /// FindChannel returns this value when no reported channel name matches an odor.
        /// </summary>
        public const byte UnknownChannel = 0xFF;
        public const byte OdorEntryTerminator = 0x0A;

        /// <summary>
        /// The arguments are the trimmed scent name and the channel index from the frame.
        /// </summary>
        public static UnityEvent<string, int> OnScentNameReceived = new UnityEvent<string, int>();
        public static UnityEvent<string> OnCartridgeNameReceived = new UnityEvent<string>();
        public static UnityEvent OnCSVCanUpload = new UnityEvent();
        public static UnityEvent OnDoneUpdating = new UnityEvent();

        // Channel scent names the device reported (READ_SCENT_NAME responses), used to address odorant commands.
        private static readonly Dictionary<int, string> channelNames = new Dictionary<int, string>();

        /// <summary>Frame with the channel (tube >= 0) as the first data byte, followed by data.</summary>
        public static byte[] CreateMessage(MessageTypes messageType, int tube, byte[] data)
        {
            // Data is generated only when the caller passes none; explicit data is sent as given.
            // The commands are not cleared here, so the caller decides when to call ClearCommands.
            if (messageType == MessageTypes.ODORANT_COMMANDS && (data == null || data.Length == 0))
            {
                data = EncodeOdorantCommands();
            }

            List<byte> body = new List<byte>();
            // A negative tube means the frame has no channel byte, e.g. requests that carry no
            // data.
            if (tube >= 0)
            {
                body.Add((byte)tube);
            }
            if (data != null)
            {
                body.AddRange(data);
            }
            // The length header is a single byte, so a 300-byte body keeps its first 255 bytes and
            // drops the last 45.
            if (body.Count > 255)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Messages,
                    $"{messageType} data of {body.Count} bytes cut to 255 (one length byte).");
                body.RemoveRange(255, body.Count - 255);
            }

            // Example: CreateMessage(TMaxT, 2, null) gives {0x00, 0x29, 0x01, 0x00, 0x02}.
            byte[] packet = new byte[HeaderLength + body.Count];
            packet[0] = FrameStart;
            packet[1] = (byte)messageType;
            packet[2] = (byte)body.Count;
            packet[3] = 0x00;
            body.CopyTo(packet, HeaderLength);
            return packet;
        }

        /// <summary>Frame whose data is the UTF-8 text (after the channel byte when tube >= 0).</summary>
        public static byte[] CreateMessage(MessageTypes messageType, int tube, string str)
        {
            // A null or empty string gives no data, so only the channel byte, if there is one, is
            // sent.
            byte[] data = string.IsNullOrEmpty(str) ? null : Encoding.UTF8.GetBytes(str);
            return CreateMessage(messageType, tube, data);
        }

        // One entry per formula entry of each queued command (see OdorantCommand).
        private static byte[] EncodeOdorantCommands()
        {
            List<byte> data = new List<byte>();
            // With no manager the result is empty, and the frame carries no odor entries.
            OdorantManager manager = OdorantManager.instance;
            if (manager == null)
            {
                return data.ToArray();
            }

            foreach (OdorantCommand command in manager.Commands)
            {
                OdorAsset asset = command.Asset;
                if (asset == null)
                {
                    continue;
                }

                // An asset without formula entries is sent as one entry under its own odorName, at
                // the unscaled command intensity.
                if (asset.formulasData == null || asset.formulasData.Count == 0)
                {
                    AddOdorEntry(data, asset.odorName, command.Intensity);
                    continue;
                }

                foreach (FormulaData entry in asset.formulasData)
                {
                    // The entry intensity is clamped to 0..255 first. Example: command 200 with
                    // entry 127.5 gives 200 * 127.5 / 255 = 100; an entry of 300 counts as 255 and
                    // gives 200.
                    int scaled = Mathf.Clamp(Mathf.RoundToInt(command.Intensity * Mathf.Clamp(entry.intensity, 0f, 255f) / 255f), 0, 255);
                    AddOdorEntry(data, entry.odor, (byte)scaled);
                }
            }
            return data.ToArray();
        }

        private static void AddOdorEntry(List<byte> data, string odor, byte intensity)
        {
            // A null odor becomes an empty name. The trimmed name is both looked up and sent.
            string name = (odor ?? string.Empty).Trim();
            data.Add(FindChannel(name));
            data.Add(intensity);
            data.AddRange(Encoding.UTF8.GetBytes(name));
            data.Add(OdorEntryTerminator);
        }

        /// <summary>
        /// This is a linear, case-insensitive scan. If several channels report the same name,
        /// Dictionary enumeration order decides which one is returned.
        /// </summary>
        private static byte FindChannel(string odor)
        {
            lock (channelNames)
            {
                foreach (KeyValuePair<int, string> pair in channelNames)
                {
                    if (string.Equals(pair.Value, odor, StringComparison.OrdinalIgnoreCase))
                    {
                        return (byte)pair.Key;
                    }
                }
            }
            return UnknownChannel;
        }

        /// <summary>Parses one or more frames received from the device.</summary>
        public static void ReceiveMessage(byte[] bytes)
        {
            // A buffer shorter than one header is dropped whole.
            if (bytes == null || bytes.Length < HeaderLength)
            {
                return;
            }

            int offset = 0;
            while (bytes.Length - offset >= HeaderLength)
            {
                // The declared length is clamped to the bytes that remain. Example: in a 10-byte
                // buffer whose frame declares 8, the length is min(8, 6) = 6. The header is
                // rewritten so HandleFrame reads only real bytes. One to three trailing bytes
                // after the last complete header are ignored.
                int length = Math.Min(bytes[offset + 2], bytes.Length - offset - HeaderLength);
                byte[] frame = new byte[HeaderLength + length];
                Array.Copy(bytes, offset, frame, 0, frame.Length);
                frame[2] = (byte)length;
                offset += frame.Length;
                HandleFrame(frame);
            }
        }

        private static void HandleFrame(byte[] frame)
        {
            int length = frame[2];
            switch ((MessageTypes)frame[1])
            {
                case MessageTypes.READ_SCENT_NAME:
                    if (length >= 1)
                    {
                        // The first data byte is the channel, the rest is the name, and trailing
                        // NULs are trimmed.
                        int channel = frame[HeaderLength];
                        string name = Encoding.UTF8.GetString(frame, HeaderLength + 1, length - 1).TrimEnd('\0').Trim();
                        lock (channelNames)
                        {
                            // A later report for the same channel overwrites the earlier name.
                            channelNames[channel] = name;
                        }
                        OnScentNameReceived.Invoke(name, channel);
                    }
                    break;
                case MessageTypes.CartridgeScentPackName:
                    OnCartridgeNameReceived.Invoke(Encoding.UTF8.GetString(frame, HeaderLength, length).TrimEnd('\0'));
                    break;
                case MessageTypes.CSV_SAVED_RESPONSE:
                    OnCSVCanUpload.Invoke();
                    break;
                case MessageTypes.UPDATE_STATUS_RESPONSE:
                    // An empty status frame also counts as done.
                    if (length == 0 || frame[HeaderLength] == 1)
                    {
                        OnDoneUpdating.Invoke();
                    }
                    break;
            }

            // Every frame reaches the queue, after its typed event, whether or not it matched a
            // case above.
            MessageQueueManager.HandleResponse(frame);
        }
    }
}
