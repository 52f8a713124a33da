/*
 * Keeps the device line to one outstanding request. Add, AddNext and AddWithoutResponse put
 * packets on messageQueue, and each call then runs DispatchNext. DispatchNext sends packets in
 * order until it reaches one that expects a response; that packet becomes inFlight and blocks
 * further sends. inFlight is cleared by a matching HandleResponse frame or by the timeout check in
 * Update, and dispatch then continues. messageQueue, inFlight and paused are shared under gate.
 * bIsDoingOTA is read without it and stops both sending and timeouts.
 */
using System.Collections.Generic;
using SELDEREX.API;
using UnityEngine;
using UnityEngine.Events;

namespace SELDEREX
{
    /// <summary>
    /// The request queue to the device. Packets go out one at a time through ConnectionManager.instance.Send.
    /// A request that expects a response stays in flight until a frame of its response type arrives
    /// (OnRequestCompleted(request, response)) or RequestTimeoutSeconds pass (OnRequestTimedOut, OnTimeOut);
    /// other packets are done once sent. Two-byte markers {100, n} are not sent: reaching one raises OnEndMessageRecieved(n),
    /// which tells the caller that the batch n it queued before the marker has gone out, and hands batch n to the MFG tab that queued it.
    /// </summary>
    public class MessageQueueManager : MonoBehaviour
    {
        /// <summary>
        /// ResponseType is NoResponse for packets that are sent without waiting. SentAt is set only
        /// when the packet becomes inFlight.
        /// </summary>
        public class QueuedMessage
        {
            public byte[] Packet;
            public int ResponseType;
            public float SentAt;
        }

        /// <summary>
        /// A marker is exactly two bytes, while real frames have a 4-byte header and start with
        /// 0x00, so the two cannot be confused.
        /// </summary>
        public const byte EndMessageMarker = 100;
        public const int NoResponse = -1;
        /// <summary>
        /// This is measured against Time.unscaledTime, so a time scale of zero does not stretch the
        /// timeout.
        /// </summary>
        public static float RequestTimeoutSeconds = 2f;

        /// <summary>
        /// Index 0 is sent next.
        /// </summary>
        public static readonly List<QueuedMessage> messageQueue = new List<QueuedMessage>();
        /// <summary>
        /// While this is true, nothing is dispatched and no request times out. It is set from
        /// outside this class.
        /// </summary>
        public static bool bIsDoingOTA;

        public static UnityEvent<byte[]> OnHandleResponse = new UnityEvent<byte[]>();
        public static UnityEvent<byte[], byte[]> OnRequestCompleted = new UnityEvent<byte[], byte[]>();
        public static UnityEvent<byte[]> OnRequestTimedOut = new UnityEvent<byte[]>();
        public static UnityEvent OnTimeOut = new UnityEvent();
        public static UnityEvent<int> OnEndMessageRecieved = new UnityEvent<int>();

        private static readonly object gate = new object();
        /// <summary>
        /// At most one request is tracked, and only one that expects a response.
        /// </summary>
        private static QueuedMessage inFlight;
        private static bool paused;
        /// <summary>
        /// This is a reentrancy guard. Send or event handlers may call Add, which calls
        /// DispatchNext; the nested call returns, and the outer loop picks up the new entry.
        /// </summary>
        private static bool dispatching;

        /// <summary>
        /// The state is static and survives scene reloads, so each new instance starts from an
        /// empty, unpaused queue.
        /// </summary>
        private void Awake()
        {
            lock (gate)
            {
                messageQueue.Clear();
                inFlight = null;
                paused = false;
            }
            bIsDoingOTA = false;
        }

        private void Update()
        {
            QueuedMessage timedOut = null;
            lock (gate)
            {
                // Example: a request sent at 10.0 s times out on the first frame where unscaled
                // time exceeds 12.0 s.
                if (inFlight != null && !bIsDoingOTA && Time.unscaledTime - inFlight.SentAt > RequestTimeoutSeconds)
                {
                    timedOut = inFlight;
                    inFlight = null;
                }
            }

            // Events are raised outside the lock so their handlers can queue packets.
            if (timedOut != null)
            {
                SELDEREXLog.Warning(SELDEREXLogCategory.Messages,
                    $"Request {(MessageTypes)timedOut.Packet[1]} got no {(MessageTypes)timedOut.ResponseType} within {RequestTimeoutSeconds} s.");
                OnRequestTimedOut.Invoke(timedOut.Packet);
                OnTimeOut.Invoke();
            }

            // Running this every frame restarts sending after a timeout and after bIsDoingOTA
            // clears, since nothing else calls DispatchNext then.
            DispatchNext();
        }

        /// <summary>Queues a packet; a request waits for its usual response type.</summary>
        public static void Add(byte[] packet)
        {
            // A packet shorter than two bytes gets NoResponse. A marker may also be passed here,
            // because the marker check ignores the response type.
            Enqueue(packet, packet != null && packet.Length > 1 ? GetResponseType(packet[1]) : NoResponse, false);
        }

        /// <summary>
        /// The given type replaces the GetResponseType lookup, e.g. to wait for a request that the
        /// table does not list.
        /// </summary>
        public static void Add(byte[] packet, byte expectedResponseType)
        {
            Enqueue(packet, expectedResponseType, false);
        }

        /// <summary>
        /// The packet goes ahead of everything queued, but still after the request already in
        /// flight.
        /// </summary>
        public static void AddNext(byte[] packet, byte expectedResponseType)
        {
            Enqueue(packet, expectedResponseType, true);
        }

        public static void AddWithoutResponse(byte[] packet)
        {
            Enqueue(packet, NoResponse, false);
        }

        private static void Enqueue(byte[] packet, int responseType, bool first)
        {
            // Null or empty packets are dropped silently.
            if (packet == null || packet.Length == 0)
            {
                return;
            }

            QueuedMessage message = new QueuedMessage { Packet = packet, ResponseType = responseType };
            lock (gate)
            {
                if (first)
                {
                    messageQueue.Insert(0, message);
                }
                else
                {
                    messageQueue.Add(message);
                }
            }

            // An idle line sends at once.
            DispatchNext();
        }

        /// <summary>Removes queued (not yet sent) packets of a type, optionally only those for one channel (first data byte).</summary>
        public static int RemoveQueuedMessages(byte messageType, int channel = -1)
        {
            lock (gate)
            {
                // Byte 4 is the first data byte, which is the channel when the frame was built
                // with tube >= 0. Example: (byte)MessageTypes.TMaxT with channel 2 removes only
                // queued TMaxT reads of channel 2. The in-flight request is never removed. The
                // count of removed packets is returned.
                return messageQueue.RemoveAll(m =>
                    !IsEndMarker(m.Packet) && m.Packet.Length > 1 && m.Packet[1] == messageType &&
                    (channel < 0 || (m.Packet.Length > 4 && m.Packet[4] == channel)));
            }
        }

        /// <summary>
        /// Pausing stops new sends only. A request already in flight can still complete or time
        /// out.
        /// </summary>
        public static void PauseQueue()
        {
            lock (gate)
            {
                paused = true;
            }
        }

        public static void ResumeQueue()
        {
            lock (gate)
            {
                paused = false;
            }
            DispatchNext();
        }

        public static bool IsPaused()
        {
            lock (gate)
            {
                return paused;
            }
        }

        /// <summary>
        /// The queue and the in-flight request are dropped without timeout events, and the paused
        /// flag is left as it is.
        /// </summary>
        public static void ClearPendingMessagesForDisconnect()
        {
            lock (gate)
            {
                messageQueue.Clear();
                inFlight = null;
            }
        }

        /// <summary>
        /// The queue is kept, and sending resumes on the next Update or Enqueue.
        /// </summary>
        public static void ResetDeviceAppConnectState()
        {
            lock (gate)
            {
                inFlight = null;
                paused = false;
            }
        }

        /// <summary>True when the type is that of the request in flight, echoed back rather than answered.</summary>
        public static bool IsPendingRequestEcho(byte messageType)
        {
            lock (gate)
            {
                // Returns false for READ_SCENT_NAME and ChannelColor, whose request and response
                // share one type.
                return inFlight != null && inFlight.Packet[1] == messageType && inFlight.ResponseType != messageType;
            }
        }

        public static bool IsPendingResponse(byte messageType)
        {
            lock (gate)
            {
                return inFlight != null && inFlight.ResponseType == messageType;
            }
        }

        /// <summary>A frame from the device (via SELDEREXMessage.ReceiveMessage).</summary>
        public static void HandleResponse(byte[] frame)
        {
            if (frame == null || frame.Length < 2)
            {
                return;
            }

            QueuedMessage completed = null;
            lock (gate)
            {
                // Matching is by type only. A response of the right type for another channel still
                // completes the request.
                if (inFlight != null && inFlight.ResponseType == frame[1])
                {
                    completed = inFlight;
                    inFlight = null;
                }
            }

            // OnHandleResponse fires for every frame, before OnRequestCompleted.
            OnHandleResponse.Invoke(frame);
            if (completed != null)
            {
                OnRequestCompleted.Invoke(completed.Packet, frame);
                // Sending continues only after a match. Frames that match nothing leave the line
                // busy.
                DispatchNext();
            }
        }

        /// <summary>Usual response type of a request type (MessageTypes: request N answered by N + 1 unless noted).</summary>
        public static int GetResponseType(byte requestType)
        {
            switch ((MessageTypes)requestType)
            {
                case MessageTypes.FIRMWARE_VERSION_REQUEST:
                case MessageTypes.DEVICE_NAME_REQUEST:
                case MessageTypes.DEVICE_SERIAL_NUMBER_REQUEST:
                case MessageTypes.DEVICE_VERSION_REQUEST:
                case MessageTypes.DEVICE_BATTERY_LEVEL_REQUEST:
                case MessageTypes.DEVICE_STATE_REQUEST:
                case MessageTypes.DEVICE_GET_PRESSURE_REQUEST:
                case MessageTypes.CARTRIDGE_FIRE_COUNT_REQUEST:
                case MessageTypes.CARTRIDGE_S_MAX_T_REQUEST:
                case MessageTypes.CARTRIDGE_SCENT_NAMES_REQUEST:
                case MessageTypes.CARTRIDGE_FILL_DATE_REQUEST:
                case MessageTypes.CARTRIDGE_SERIAL_NUMBER_REQUEST:
                case MessageTypes.CARTRIDGE_SCENT_PACK_NAME_REQUEST:
                case MessageTypes.CARTRIDGE_FIRST_USE_DATE_REQUEST:
                case MessageTypes.MFG_CARTRIDGE_SCALAR_REQUEST:
                case MessageTypes.MFG_CARTRIDGE_SCENT_VERSION_REQUEST:
                case MessageTypes.ChannelData:
                case MessageTypes.TMaxT:
                case MessageTypes.Freq:
                case MessageTypes.GetUpdateStatus:
                case MessageTypes.DEVICE_SAVE_CSV_FILE:
                case MessageTypes.DEVICE_MASTER_VOLUME_REQUEST:
                case MessageTypes.DEVICE_CHANNEL_VOLUME_REQUEST:
                case MessageTypes.DEVICE_LED_MODE_REQUEST:
                case MessageTypes.DEVICE_LED_BRIGHTNESS_REQUEST:
                case MessageTypes.DEVICE_SLEEP_TIMEOUT_REQUEST:
                    // Example: DEVICE_BATTERY_LEVEL_REQUEST 0x0C waits for 0x0D.
                    return requestType + 1;
                case MessageTypes.READ_SCENT_NAME:
                case MessageTypes.ChannelColor:
                    return requestType;
                default:
                    // Setters, odorant commands and every other type not listed are sent without
                    // waiting.
                    return NoResponse;
            }
        }

        /// <summary>The admin app's MFG tabs queue {100, n} after their reads (n = 1..4, 10) and writes (n = 5..8).</summary>
        private static void EndOfBatch(int batch)
        {
            // Other batch numbers raise only OnEndMessageRecieved.
            switch (batch)
            {
                case 1: MfgGeneral.instance.LoadComplete(); break;
                case 2: MfgScentNames.instance.LoadComplete(); break;
                case 3: MfgFrequency.instance.LoadComplete(); break;
                case 4: MfgMaxT.instance.LoadComplete(); break;
                case 5: MfgGeneral.instance.OnSubmit(); break;
                case 6: MfgScentNames.instance.OnSubmit(); break;
                case 7: MfgFrequency.instance.OnSubmit(); break;
                case 8: MfgMaxT.instance.OnSubmit(); break;
                case 10: MFGMixer.instance.LoadComplete(); break;
            }
        }

        private static bool IsEndMarker(byte[] packet)
        {
            return packet.Length == 2 && packet[0] == EndMessageMarker;
        }

        private static void DispatchNext()
        {
            if (dispatching)
            {
                return;
            }

            dispatching = true;
            try
            {
                while (true)
                {
                    QueuedMessage next;
                    lock (gate)
                    {
                        // A marker is reached only after every packet before it has been sent and
                        // any request before it has completed or timed out.
                        if (paused || bIsDoingOTA || inFlight != null || messageQueue.Count == 0)
                        {
                            return;
                        }
                        next = messageQueue[0];
                        messageQueue.RemoveAt(0);
                        // Packets without a response leave inFlight null, so a run of setters goes
                        // out in one call.
                        if (!IsEndMarker(next.Packet) && next.ResponseType != NoResponse)
                        {
                            next.SentAt = Time.unscaledTime;
                            inFlight = next;
                        }
                    }

                    if (IsEndMarker(next.Packet))
                    {
                        // OnEndMessageRecieved runs before the MFG callback for the same batch.
                        OnEndMessageRecieved.Invoke(next.Packet[1]);
                        EndOfBatch(next.Packet[1]);
                        continue;
                    }

                    ConnectionManager manager = ConnectionManager.instance;
                    if (manager == null)
                    {
                        // With no manager, the dequeued packet, the rest of the queue and inFlight
                        // are all dropped.
                        ClearPendingMessagesForDisconnect();
                        return;
                    }

                    // Send runs outside the lock, so a reentrant Add cannot block on gate.
                    manager.Send(next.Packet);
                }
            }
            finally
            {
                // The finally block resets the guard even if Send or a handler throws, so later
                // calls can dispatch.
                dispatching = false;
            }
        }
    }
}
