/*
 * Drives a serial link to the device from a Unity component. Connect opens a native handle and
 * runs a blocking handshake: set the serial-mode state, then ask for the state until a reply
 * verifies it. After that, a background ReadLoop feeds every chunk to two parsers: a raw heartbeat
 * parser for READY/battery/error blocks, and a framed parser whose packets go through a
 * suppression queue so heartbeat-derived duplicates are dropped. Results go to ConnectionManager
 * or SELDEREXMessage through MainThreadDispatcher. The handle is guarded by _portLock, the framed
 * buffer by _bufferLock and the heartbeat state by _heartbeatLock. Transport failures tear the
 * link down once per connection; Disconnect sends an exit state first and waits for its
 * acknowledgement.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SELDEREX.API;
using SELDEREX.Helper;
using UnityEngine;

namespace SELDEREX
{
    /// <summary>
    /// Handles low-level serial communication with SELDEREX hardware.
    /// Note: This implementation uses Unity native serial plugin bindings.
    /// </summary>
    public class SerialManager : MonoBehaviour, IDisposable
    {
        /// <summary>
        /// State byte sent through DEVICE_SET_STATE during the handshake; a device-state response
        /// (type 0x0F) carrying this value is the only thing that sets _verified.
        /// </summary>
        private const byte SerialModeStateValue = 0x02;
        /// <summary>
        /// Sent by Disconnect to leave serial mode. The same value is also accepted as a READY
        /// value, and HandleStandardPacket drops frames whose type byte equals it.
        /// </summary>
        private const byte SerialExitStateValue = 0x00;
        /// <summary>
        /// Type bytes at offset 1 of a frame, shared by the raw heartbeat blocks and the framed
        /// packets built from them.
        /// </summary>
        private const byte SerialReadyPacketType = 0x01;
        private const byte SerialBatteryPacketType = 0x0D;
        private const byte SerialErrorPacketType = 0x3C;
        private const int DefaultBaudRate = 115200;
        /// <summary>
        /// Size of the scratch array handed to each native read, so one read returns at most 64
        /// bytes.
        /// </summary>
        private const int ReadChunkSize = 64;
        private const int MaxLoggedByteCount = 64;
        /// <summary>
        /// Cap on _incomingBuffer (65,536 bytes); past it the oldest bytes are discarded, not the
        /// new chunk.
        /// </summary>
        private const int MaxIncomingBufferBytes = 64 * 1024;
        /// <summary>
        /// Serves two roles: the interval between port-presence polls in ReadLoop, and the write
        /// timeout passed to SerialNative.Write in WriteAll.
        /// </summary>
        private const int PortPresenceCheckIntervalMs = 1000;
        /// <summary>
        /// Window after verification during which the watchdog tolerates no heartbeat at all;
        /// HeartbeatTimeoutMs applies once the first heartbeat arrives.
        /// </summary>
        private const int DefaultHeartbeatStartupGraceMs = 3000;
        private const int DefaultHeartbeatTimeoutMs = 2500;
        /// <summary>
        /// Upper bound Disconnect waits for the device's exit-state acknowledgement before closing
        /// anyway.
        /// </summary>
        private const int GracefulDisconnectResponseTimeoutMs = 500;
        /// <summary>
        /// Final byte of the 6-byte READY and battery raw blocks; DrainBuffer skips it when looking
        /// for a frame start.
        /// </summary>
        private const byte SerialHeartbeatDelimiter = 0x0A;
        /// <summary>
        /// Both tokens must appear in the port's hardware id or instance id for the port to count
        /// as a supported adapter.
        /// </summary>
        private const string SupportedUsbVendorIdToken = "VID_10C4";
        private const string SupportedUsbProductIdToken = "PID_EA60";
        /// <summary>
        /// Non-zero while a port is open. It is written under _portLock but read without it by
        /// ReadLoop and the handshake helpers.
        /// </summary>
        private IntPtr _serialHandle = IntPtr.Zero;
        private Thread _readThread = null;
        /// <summary>
        /// ReadLoop's continuation flag; cleared by Disconnect, by a transport failure and by the
        /// loop itself on exit.
        /// </summary>
        private volatile bool _isRunning = false;
        /// <summary>
        /// While true, read errors and port-absence are treated as part of an intentional shutdown
        /// rather than reported as failures.
        /// </summary>
        private volatile bool _isClosing = false; // graceful disconnect
        /// <summary>
        /// Set only when a device-state response reports serial mode. It gates heartbeat parsing,
        /// the watchdog and IsConnected.
        /// </summary>
        private volatile bool _verified = false;
        /// <summary>
        /// Raised by SendRaw for type 0x14 writes and cleared by the next READY packet;
        /// HandleReadyPacket uses it only to choose its log text.
        /// </summary>
        private volatile bool _awaitingReadyPulse = false;
        /// <summary>
        /// Last READY value seen, compared with the next one to log duplicates.
        /// </summary>
        private byte _lastReadyValue = 0;
        private string _activePortName = null;
        private bool _loggedRawBufferDisabled = false;
        /// <summary>
        /// Environment.TickCount value at which the next port-presence poll is due.
        /// </summary>
        private int _nextPortPresenceCheckTick = 0;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so that a transport failure and the end of ReadLoop
        /// report at most one disconnect to ConnectionManager per connection.
        /// </summary>
        private int _disconnectSignalQueued = 0;
        /// <summary>
        /// Tick of the most recent heartbeat-class packet, read by the watchdog on the reader
        /// thread.
        /// </summary>
        private volatile int _lastHeartbeatTick = 0;
        private volatile bool _hasSeenHeartbeat = false;
        /// <summary>
        /// Tick the startup grace window is measured from while no heartbeat has been seen.
        /// </summary>
        private int _heartbeatWatchdogStartTick = 0;
        private ConnectionManager _connectionManagerRef;
        private readonly object _portLock = new object();
        private readonly object _bufferLock = new object();
        /// <summary>
        /// Bytes waiting to be cut into frames by DrainBuffer.
        /// </summary>
        private readonly List<byte> _incomingBuffer = new List<byte>(256);
        private readonly object _heartbeatLock = new object();
        /// <summary>
        /// Separate copy of every received byte, scanned for raw heartbeat blocks.
        /// </summary>
        private readonly List<byte> _heartbeatRawBuffer = new List<byte>(256);
        /// <summary>
        /// FIFO of packet types already handled by the heartbeat parser; the framed parser drops
        /// matching packets in the same order.
        /// </summary>
        private readonly Queue<byte> _heartbeatSuppressionQueue = new Queue<byte>();
        private readonly object _rawFileLock = new object();
        /// <summary>
        /// Set by HandleStandardPacket when the device confirms the exit state; Disconnect resets
        /// it before sending and waits on it.
        /// </summary>
        private readonly ManualResetEventSlim _serialExitAcknowledged = new ManualResetEventSlim(false);
        private int _activeBaudRate = DefaultBaudRate;
        private bool _rawFileLogging = false;
        private FileStream _rawFileStream = null;
        private string _rawFilePath = null;

        public ConnectionManager ConnectionManagerRef { get => _connectionManagerRef; set => _connectionManagerRef = value; }
        public bool DebugLogging { get; set; } = false;
        public bool RawBufferLogging { get; set; } = false;
        /// <summary>
        /// Turning this off closes any open capture file at once; turning it on opens nothing until
        /// the next received chunk reaches WriteRawBytesToFile.
        /// </summary>
        public bool RawFileLogging
        {
            get => _rawFileLogging;
            set
            {
                if (_rawFileLogging == value)
                {
                    return;
                }

                _rawFileLogging = value;
                if (!_rawFileLogging)
                {
                    CloseRawFileLog();
                }
            }
        }
        /// <summary>
        /// Watchdog settings are read on every ReadLoop pass. Negative values are clamped to zero,
        /// and zero disables that phase of the check.
        /// </summary>
        public bool HeartbeatWatchdogEnabled { get; set; } = true;
        public int HeartbeatStartupGraceMs { get; set; } = DefaultHeartbeatStartupGraceMs;
        public int HeartbeatTimeoutMs { get; set; } = DefaultHeartbeatTimeoutMs;
        /// <summary>
        /// Null until a capture file has been opened, and reset to null when it is closed or fails
        /// to open.
        /// </summary>
        public string RawFileLogPath
        {
            get
            {
                lock (_rawFileLock)
                {
                    return _rawFilePath;
                }
            }
        }

        /// <summary>
        /// Initialises the dispatcher here so that worker-thread callbacks posted later have a
        /// main-thread target.
        /// </summary>
        protected virtual void Awake()
        {
            MainThreadDispatcher.Init();
        }

        /// <summary>
        /// True only with both an open handle and a completed handshake; an open but unverified
        /// port reports false.
        /// </summary>
        public bool IsConnected => _serialHandle != IntPtr.Zero && _verified;
        public string ActivePort => _activePortName;
        /// <summary>
        /// Failure codes are short colon-separated strings built by BuildFailureReason, or empty
        /// after a success.
        /// </summary>
        public string LastAutoConnectFailureReason { get; private set; } = string.Empty;
        public string LastConnectionFailureReason { get; private set; } = string.Empty;

        /// <summary>
        /// Opens the serial port and immediately performs the handshake.
        /// </summary>
        public bool Connect(string portName, int baudRate = DefaultBaudRate)
        {
            // Cleared first so that a failure code from an earlier attempt is not mistaken for
            // this one; AutoConnect reads it after each failed Connect.
            LastConnectionFailureReason = string.Empty;
            if (string.IsNullOrWhiteSpace(portName))
            {
                LogWarning("Connect called with empty port name.");
                LastConnectionFailureReason = "InvalidSerialPort";
                return false;
            }

            if (!SerialNative.IsAvailable)
            {
                LogWarning($"Native serial plugin ({SerialNative.PluginDescription}) is unavailable or incompatible.");
                LastConnectionFailureReason = "NativeSerialUnavailable";
                return false;
            }

            // Opening happens under _portLock so SendRaw, Disconnect and transport-failure
            // teardown never see a half-assigned handle.
            lock (_portLock)
            {
                // A second Connect while a handle is open does not reopen it; it reports whether
                // the existing link is verified.
                if (_serialHandle != IntPtr.Zero)
                {
                    LogWarning($"Already connected to {_activePortName}.");
                    return _verified;
                }

                try
                {
                    // The native open returns zero on failure; the throw routes that case into the
                    // same catch as an exception, carrying the native error text.
                    _serialHandle = SerialNative.Open(portName, baudRate);
                    if (_serialHandle == IntPtr.Zero)
                    {
                        throw new InvalidOperationException(SerialNative.GetLastError());
                    }
                    // Discards anything buffered on the port before the handshake reads from it.
                    SerialNative.Purge(_serialHandle);
                    _activePortName = portName;
                    _activeBaudRate = baudRate;
                    LogDebug($"Opened {portName} @ {baudRate} baud.");
                }
                catch (Exception e)
                {
                    LogWarning($"Failed to open {portName}: {e.Message}");
                    // For example, port COM5 failing with message "Access denied" gives
                    // "SerialPortOpenFailed:COM5:Access denied".
                    LastConnectionFailureReason = BuildFailureReason("SerialPortOpenFailed", portName, e.Message);
                    // Closes a handle that was opened before a later step threw; CleanupPort then
                    // zeroes the handle and port name.
                    TryCloseHandleNoThrow("connect-open-failure");
                    CleanupPort();
                    return false;
                }
            }

            // Per-connection state is reset before the handshake, because AppendIncoming and the
            // handlers run synchronously during WaitForVerification and read these fields.
            _verified = false;
            _awaitingReadyPulse = false;
            _lastReadyValue = 0;
            ResetHeartbeatParser();
            _disconnectSignalQueued = 0;
            _lastHeartbeatTick = Environment.TickCount;
            _hasSeenHeartbeat = false;
            _heartbeatWatchdogStartTick = _lastHeartbeatTick;
            // The first presence poll is due one interval after opening.
            _nextPortPresenceCheckTick = Environment.TickCount + PortPresenceCheckIntervalMs;

            // Runs on the calling thread: one purge, two writes, a 60 ms pause and up to 800 ms of
            // polling reads, before any reader thread exists.
            if (!TryHandshake(SerialModeStateValue, TimeSpan.FromMilliseconds(800)))
            {
                LogWarning("Device did not acknowledge serial mode.");
                if (string.IsNullOrWhiteSpace(LastConnectionFailureReason))
                {
                    LastConnectionFailureReason = BuildFailureReason("SerialHandshakeFailed", portName);
                }
                // Disconnect closes the handle and clears state; as _verified is false here, no
                // exit state is sent.
                Disconnect();
                return false;
            }

            // The watchdog baseline restarts after the handshake, so time spent verifying does not
            // count against the startup grace window.
            _lastHeartbeatTick = Environment.TickCount;
            _heartbeatWatchdogStartTick = _lastHeartbeatTick;
            _hasSeenHeartbeat = false;
            LogDebug("Serial handshake complete; starting reader thread.");
            LastConnectionFailureReason = string.Empty;
            // The reader thread starts only after verification, so during the handshake
            // WaitForVerification is the only consumer of the handle.
            StartReaderThread();
            return true;
        }

        /// <summary>
        /// Handshake sequence: purge, send the requested state, pause, request the state, then poll
        /// for the reply. Fails early if either write fails, and returns false when verification
        /// times out.
        /// </summary>
        private bool TryHandshake(byte requestedStateValue, TimeSpan verificationTimeout)
        {
            if (_serialHandle == IntPtr.Zero)
            {
                return false;
            }

            // Cleared so that only a state response received during this handshake can verify the
            // link.
            _verified = false;
            try
            {
                SerialNative.Purge(_serialHandle);
            }
            catch
            {
                // Not fatal; continue.
            }

            LogDebug($"Requesting serial mode state 0x{requestedStateValue:X2}.");
            if (!SendDeviceState(requestedStateValue))
            {
                LogWarning($"Failed to request serial mode (state 0x{requestedStateValue:X2}).");
                return false;
            }

            // Pauses 60 ms between the set-state write and the state request so the two are not
            // sent back to back.
            Thread.Sleep(60);

            if (!RequestDeviceState())
            {
                LogWarning("Failed to request device state.");
                return false;
            }

            if (!WaitForVerification(verificationTimeout))
            {
                LogDebug($"Handshake verification timed out for state 0x{requestedStateValue:X2}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Polls the port in 50 ms reads until the deadline. Each chunk goes through
        /// AppendIncoming, so _verified is set by the same parsers the reader thread uses. A
        /// negative read count ends the wait with failure.
        /// </summary>
        private bool WaitForVerification(TimeSpan timeout)
        {
            if (_serialHandle == IntPtr.Zero)
            {
                return false;
            }

            DateTime deadline = DateTime.UtcNow + timeout;
            byte[] module = new byte[ReadChunkSize];

            // The deadline is checked before each read, so a read started just before it can
            // overrun by up to its 50 ms timeout.
            while (DateTime.UtcNow < deadline)
            {
                int read = SerialNative.Read(_serialHandle, module, module.Length, 50);
                if (read < 0)
                {
                    LogWarning("Verification read failed: " + SerialNative.GetLastError());
                    return false;
                }

                if (read > 0)
                {
                    LogDebug($"Verification read {read} bytes: {FormatBytes(module, read)}");
                    AppendIncoming(module, read);
                    if (_verified)
                    {
                        LogDebug("Verification succeeded.");
                        return true;
                    }
                }
            }

            // On timeout the flag is read once more, in case it was set without a successful
            // return above.
            return _verified;
        }

        /// <summary>
        /// Prevents two ReadLoop instances from consuming the same handle. A live thread that is
        /// still running is reused; one that is stopping gets 200 ms to finish.
        /// </summary>
        private void StartReaderThread()
        {
            if (_readThread != null)
            {
                if (_readThread.IsAlive)
                {
                    if (_isRunning)
                    {
                        LogDebug("Reader thread already running.");
                        return;
                    }

                    // Thread is shutting down. Wait briefly so we don't overlap
                    // old and new ReadLoop consumers on the same serial handle.
                    if (!_readThread.Join(200))
                    {
                        // The method returns without starting a new thread when the old one has
                        // not ended.
                        LogDebug("Previous reader thread still shutting down; retry connect shortly.");
                        return;
                    }
                }

                // A thread reference that is no longer alive is dropped before a new reader is
                // created.
                _readThread = null;
            }

            _isRunning = true;
            _readThread = new Thread(ReadLoop)
            {
                IsBackground = true,
                Name = nameof(SerialManager) + ".ReadLoop"
            };
            _readThread.Start();
            LogDebug("Reader thread started.");
        }

        /// <summary>
        /// Each pass reads up to 64 bytes with a 50 ms timeout. Data goes to AppendIncoming; an
        /// idle read may trigger a port-presence poll; every pass ends with a watchdog check. Any
        /// detected failure tears the link down and leaves the loop.
        /// </summary>
        private void ReadLoop()
        {
            byte[] module = new byte[ReadChunkSize];
            LogDebug("Read loop active.");
            while (_isRunning && _serialHandle != IntPtr.Zero)
            {
                int bytesRead = SerialNative.Read(_serialHandle, module, module.Length, 50);
                if (bytesRead < 0)
                {
                    // During an intentional close the handle may be closed under the read, so the
                    // error is not treated as a transport failure.
                    if (_isClosing)
                    {
                        break;
                    }

                    TriggerTransportFailureDisconnect("Read loop error: " + SerialNative.GetLastError());
                    break;
                }
                if (bytesRead > 0)
                {
                    AppendIncoming(module, bytesRead);
                }
                else if (!_isClosing && ShouldCheckPortPresence() && !IsActivePortStillPresent())
                {
                    TriggerTransportFailureDisconnect($"Active serial port '{_activePortName}' is no longer present.");
                    break;
                }

                // The watchdog is checked even on passes that received data, so a stream of
                // non-heartbeat bytes still trips it.
                if (!_isClosing && IsHeartbeatTimedOut(out int silenceMs))
                {
                    TriggerTransportFailureDisconnect(
                        $"No serial heartbeat received for {silenceMs} ms after verification.");
                    break;
                }
            }
            // Cleared here as well, so StartReaderThread can tell this thread has finished.
            _isRunning = false;
            _readThread = null;
            if (!_isClosing)
            {
                LogDebug("Read loop exiting.");
            }

            // CompareExchange with equal arguments is an atomic read of the flag. A value of 1
            // means TriggerTransportFailureDisconnect already notified the manager, so the loop
            // exit is reported only when no failure was.
            if (!_isClosing && _connectionManagerRef != null && Interlocked.CompareExchange(ref _disconnectSignalQueued, 1, 1) == 0)
            {
                MainThreadDispatcher.ExecuteOnMainThread(() =>
                {
                    _connectionManagerRef.QueueDisconnectReason("SerialReadLoopExited");
                    _connectionManagerRef.Disconnected();
                });
            }
        }

        /// <summary>
        /// Hands every received chunk first to the diagnostics, then to the raw heartbeat parser,
        /// and only then to the framed buffer. That order lets the heartbeat parser queue its
        /// suppression entries before DrainBuffer meets the same bytes as frames.
        /// </summary>
        private void AppendIncoming(byte[] data, int length)
        {
            // One-time hint, logged only when debug logging is on and raw chunk logging is off.
            if (!RawBufferLogging && DebugLogging && !_loggedRawBufferDisabled)
            {
                _loggedRawBufferDisabled = true;
                LogDebug("RawBufferLogging is disabled; enable it to see unframed RX chunks.");
            }

            if (RawBufferLogging)
            {
                // Logged at warning level so raw chunks stay visible without DebugLogging, capped
                // at 64 bytes per line.
                int logLength = Math.Min(length, MaxLoggedByteCount);
                LogWarning($"Raw RX chunk ({length} bytes): {FormatBytes(data, logLength)}");
            }

            if (RawFileLogging)
            {
                WriteRawBytesToFile(data, length);
            }

            AppendAndProcessRawHeartbeat(data, length);

            lock (_bufferLock)
            {
                for (int i = 0; i < length; i++)
                {
                    _incomingBuffer.Add(data[i]);
                }
                // For example, if the buffer holds 65,600 bytes after this append, the 64 oldest
                // bytes are removed to return to 65,536.
                if (_incomingBuffer.Count > MaxIncomingBufferBytes)
                {
                    int overage = _incomingBuffer.Count - MaxIncomingBufferBytes;
                    _incomingBuffer.RemoveRange(0, overage);
                    LogWarning($"Incoming serial buffer exceeded {MaxIncomingBufferBytes} bytes; trimmed {overage} bytes.");
                }
            }
            // Runs outside _bufferLock because DrainBuffer takes the lock itself for each frame it
            // cuts.
            DrainBuffer();
        }
        /// <summary>
        /// Raw block layout: READY is 00 01 01 00 value 0A; an optional battery block 00 0D 01 00
        /// value 0A follows; then an error block 00 3C len 00 with len data bytes. Blocks are
        /// decoded under _heartbeatLock and handed to the handlers after the lock is released.
        /// </summary>
        private void AppendAndProcessRawHeartbeat(byte[] data, int length)
        {
            if (data == null || length <= 0)
            {
                return;
            }

            List<byte[]> readyPackets = null;
            List<byte[]> batteryPackets = null;
            List<byte[]> errorPackets = null;

            lock (_heartbeatLock)
            {
                for (int i = 0; i < length; i++)
                {
                    _heartbeatRawBuffer.Add(data[i]);
                }

                // Before verification only the last 16 bytes are kept and nothing is decoded;
                // handshake replies are handled by the framed parser alone.
                if (!_verified)
                {
                    int keep = Math.Min(16, _heartbeatRawBuffer.Count);
                    if (_heartbeatRawBuffer.Count > keep)
                    {
                        _heartbeatRawBuffer.RemoveRange(0, _heartbeatRawBuffer.Count - keep);
                    }
                    return;
                }

                while (true)
                {
                    // 11 bytes is the smallest complete heartbeat: a 6-byte READY block plus a
                    // 5-byte empty error block.
                    if (_heartbeatRawBuffer.Count < 11)
                    {
                        break;
                    }

                    // Finds the first offset where a complete READY block with a value of 0 or 1
                    // begins.
                    int firstReadyIndex = -1;
                    for (int i = 0; i + 11 <= _heartbeatRawBuffer.Count; i++)
                    {
                        if (IsRawReadyBlockAt(_heartbeatRawBuffer, i))
                        {
                            firstReadyIndex = i;
                            break;
                        }
                    }
                    // When no READY block is found, 16 trailing bytes are kept so a block split
                    // across two reads can still be found.
                    if (firstReadyIndex < 0)
                    {
                        int keep = Math.Min(16, _heartbeatRawBuffer.Count);
                        if (_heartbeatRawBuffer.Count > keep)
                        {
                            _heartbeatRawBuffer.RemoveRange(0, _heartbeatRawBuffer.Count - keep);
                        }
                        break;
                    }

                    // Bytes in front of the READY block are discarded, so the block now starts at
                    // index 0 and the offsets below are relative to it.
                    if (firstReadyIndex > 0)
                    {
                        _heartbeatRawBuffer.RemoveRange(0, firstReadyIndex);
                    }

                    byte readyValue = _heartbeatRawBuffer[4];
                    // Offset 6 is the first byte after the READY block, where either the battery
                    // block or the error block starts.
                    int cursor = 6;
                    bool hasBatteryBlock = false;
                    byte batteryValue = 0;

                    // Battery CMC is optional for READY blocks. Some blocks have none,
                    // while others include one just before ERR_CMC.
                    if (_heartbeatRawBuffer.Count < cursor + 4)
                    {
                        break;
                    }

                    // Only the battery header is checked here, so a partial block waits for more
                    // bytes instead of being rejected.
                    if (IsRawBatteryBlockHeaderAt(_heartbeatRawBuffer, cursor))
                    {
                        // If there are not enough bytes to validate the battery block,
                        // wait for more data before deciding this is not a battery block.
                        if (_heartbeatRawBuffer.Count < cursor + 6)
                        {
                            break;
                        }

                        // A malformed 0D block may be skipped and re-synchronized later.
                        // Invalid later ERR_CMC bytes are preserved unless a READY block
                        // begins before them.
                        if (!IsRawBatteryBlockAt(_heartbeatRawBuffer, cursor))
                        {
                            // Dropping the first byte breaks the current READY match, and the next
                            // pass searches again from the following byte.
                            _heartbeatRawBuffer.RemoveAt(0);
                            continue;
                        }

                        // With a valid battery block the error block starts at offset 12 instead
                        // of 6.
                        hasBatteryBlock = true;
                        batteryValue = _heartbeatRawBuffer[cursor + 4];
                        cursor += 6;
                    }

                    if (_heartbeatRawBuffer.Count < cursor + 4)
                    {
                        break;
                    }

                    // The error header must be 00, the error type, a length byte, then 00;
                    // otherwise the READY anchor is abandoned in the same way.
                    if (_heartbeatRawBuffer[cursor] != 0x00
                        || !IsSerialErrorPacketType(_heartbeatRawBuffer[cursor + 1])
                        || _heartbeatRawBuffer[cursor + 3] != 0x00)
                    {
                        _heartbeatRawBuffer.RemoveAt(0);
                        continue;
                    }

                    // The length byte can be 0 to 255, so the error packet is 4 to 259 bytes long.
                    byte errorDataLength = _heartbeatRawBuffer[cursor + 2];
                    int totalErrorPacketLength = 4 + errorDataLength;
                    if (totalErrorPacketLength > 4096)
                    {
                        _heartbeatRawBuffer.RemoveAt(0);
                        continue;
                    }

                    int totalErrorBlockLength = totalErrorPacketLength;
                    // An error block with no data still occupies 5 bytes in the raw stream, while
                    // the packet built from it stays 4 bytes. Example: READY plus an empty error
                    // block is 6 + 5 = 11 bytes; with a battery block and 3 error bytes it is 12 +
                    // 7 = 19.
                    if (errorDataLength == 0)
                    {
                        totalErrorBlockLength = 5;
                    }

                    int totalHeartbeatBlockLength = cursor + totalErrorBlockLength;
                    // An incomplete block leaves the buffer untouched, so the next chunk resumes
                    // from the same READY start.
                    if (_heartbeatRawBuffer.Count < totalHeartbeatBlockLength)
                    {
                        break;
                    }

                    (readyPackets ?? (readyPackets = new List<byte[]>())).Add(new byte[]
                    {
                        0x00,
                        SerialReadyPacketType,
                        0x01,
                        0x00,
                        readyValue
                    });

                    // The READY value and the battery value are repacked as 5-byte frames 00 type
                    // 01 00 value, the shape IsSerialReadyPacket and IsSerialBatteryPacket accept.
                    if (hasBatteryBlock)
                    {
                        (batteryPackets ?? (batteryPackets = new List<byte[]>())).Add(new byte[]
                        {
                            0x00,
                            SerialBatteryPacketType,
                            0x01,
                            0x00,
                            batteryValue
                        });
                    }

                    // The error packet is copied as-is, header included, without the extra byte an
                    // empty block carries.
                    byte[] errorPacket = new byte[totalErrorPacketLength];
                    _heartbeatRawBuffer.CopyTo(cursor, errorPacket, 0, totalErrorPacketLength);
                    (errorPackets ?? (errorPackets = new List<byte[]>())).Add(errorPacket);

                    // One suppression entry per packet just produced, queued in the order ready,
                    // battery, error. When the same bytes later come out of DrainBuffer as frames,
                    // TrySuppressHeartbeatPacket consumes these entries so each heartbeat is
                    // handled only once.
                    QueueHeartbeatSuppression(SerialReadyPacketType);
                    if (hasBatteryBlock)
                    {
                        QueueHeartbeatSuppression(SerialBatteryPacketType);
                    }
                    QueueHeartbeatSuppression(SerialErrorPacketType);

                    // The whole block is consumed, and the loop looks for another block in the
                    // remaining bytes.
                    _heartbeatRawBuffer.RemoveRange(0, totalHeartbeatBlockLength);
                }
            }

            // Handlers run outside _heartbeatLock. All READY packets from this chunk are handled
            // first, then all battery packets, then all error packets.
            if (readyPackets != null)
            {
                for (int i = 0; i < readyPackets.Count; i++)
                {
                    HandleReadyPacket(readyPackets[i]);
                }
            }

            if (batteryPackets != null)
            {
                for (int i = 0; i < batteryPackets.Count; i++)
                {
                    HandleBatteryPacket(batteryPackets[i]);
                }
            }

            if (errorPackets != null)
            {
                for (int i = 0; i < errorPackets.Count; i++)
                {
                    HandleErrorPacket(errorPackets[i]);
                }
            }
        }

        /// <summary>
        /// Matches the 6-byte READY block 00 01 01 00 value 0A, where value must be 0 or 1; for
        /// example 00 01 01 00 02 0A does not match.
        /// </summary>
        private static bool IsRawReadyBlockAt(IList<byte> buffer, int index)
        {
            if (buffer == null || index < 0 || buffer.Count < index + 6)
            {
                return false;
            }

            if (buffer[index] != 0x00
                || buffer[index + 1] != SerialReadyPacketType
                || buffer[index + 2] != 0x01
                || buffer[index + 3] != 0x00
                || buffer[index + 5] != SerialHeartbeatDelimiter)
            {
                return false;
            }

            byte value = buffer[index + 4];
            return value == SerialExitStateValue || value == 0x01;
        }

        /// <summary>
        /// Checks only the first two bytes, but requires four to be present, matching the caller's
        /// minimum before it looks at this block.
        /// </summary>
        private static bool IsRawBatteryBlockHeaderAt(IList<byte> buffer, int index)
        {
            return buffer != null
                && index >= 0
                && buffer.Count >= index + 4
                && buffer[index] == 0x00
                && buffer[index + 1] == SerialBatteryPacketType;
        }

        /// <summary>
        /// Adds the remaining fixed bytes of the 6-byte battery block; the value byte at index + 4
        /// is not checked.
        /// </summary>
        private static bool IsRawBatteryBlockAt(IList<byte> buffer, int index)
        {
            return IsRawBatteryBlockHeaderAt(buffer, index)
                && buffer.Count >= index + 6
                && buffer[index + 2] == 0x01
                && buffer[index + 3] == 0x00
                && buffer[index + 5] == SerialHeartbeatDelimiter;
        }

        /// <summary>
        /// Called only from inside the _heartbeatLock section of AppendAndProcessRawHeartbeat,
        /// which is the lock TrySuppressHeartbeatPacket uses to read the queue.
        /// </summary>
        private void QueueHeartbeatSuppression(byte messageType)
        {
            _heartbeatSuppressionQueue.Enqueue(messageType);
        }

        /// <summary>
        /// Called on connect, disconnect and transport failure, so buffered bytes and unused
        /// suppression entries never carry over to another connection.
        /// </summary>
        private void ResetHeartbeatParser()
        {
            lock (_heartbeatLock)
            {
                _heartbeatRawBuffer.Clear();
                _heartbeatSuppressionQueue.Clear();
            }
        }

        /// <summary>
        /// Lets DrainBuffer accept a frame whose first byte is neither 00 nor EB, provided its type
        /// byte is known or matches a pending request or response.
        /// </summary>
        private static bool IsKnownMessageType(byte messageType)
        {
            return Enum.IsDefined(typeof(MessageTypes), (int)messageType)
                || MessageQueueManager.IsPendingRequestEcho(messageType)
                || MessageQueueManager.IsPendingResponse(messageType);
        }

        /// <summary>
        /// Cuts frames laid out as start byte, type, data count, a zero byte, then count data
        /// bytes. Each pass scans for a plausible start, drops bytes in front of it, and waits if
        /// the frame is incomplete. A complete frame is removed under _bufferLock and then handled
        /// outside it.
        /// </summary>
        private void DrainBuffer()
        {
            while (true)
            {
                byte[] packetBytes = null;
                lock (_bufferLock)
                {
                    // Need start + checksum + length + type at minimum.
                    if (_incomingBuffer.Count < 4)
                    {
                        break;
                    }

                    // The scan moves one byte at a time, skipping delimiters and candidates whose
                    // byte at offset 3 is not zero.
                    int startIndex = -1;
                    int scanIndex = 0;
                    int scanCount = _incomingBuffer.Count;
                    while (scanIndex < scanCount)
                    {
                        byte scanByte = _incomingBuffer[scanIndex];

                        // Delimiter (0x0A) is heartbeat noise in serial mode; ignore it so it cannot
                        // be interpreted as a stale single-byte ACK frame.
                        if (scanByte == SerialHeartbeatDelimiter)
                        {
                            scanIndex++;
                            continue;
                        }

                        // With fewer than 4 bytes left from this candidate, the bytes before it
                        // are dropped and DrainBuffer returns completely, not just this pass.
                        if ((scanCount - scanIndex) < 4)
                        {
                            if (scanIndex > 0)
                            {
                                _incomingBuffer.RemoveRange(0, scanIndex);
                            }
                            return;
                        }

                        byte checksum = _incomingBuffer[scanIndex + 3];
                        if (checksum != 0x00)
                        {
                            // Checksum byte must always be zero.
                            scanIndex++;
                            continue;
                        }

                        // The type byte is read only to judge candidates whose start byte is
                        // neither 00 nor EB.
                        byte messageType = _incomingBuffer[scanIndex + 1];

                        // Accept valid frame starts only:
                        // - 0x00: oncoming default/request-response stream
                        // - 0xEB: legacy/special case requests
                        // - known message type
                        //
                        // This filters false starts inside payload data and helps resync
                        // without latching into a stale/legacy packet profile.
                        if (scanByte != 0x00 && scanByte != 0xEB && !IsKnownMessageType(messageType))
                        {
                            scanIndex++;
                            continue;
                        }

                        startIndex = scanIndex;
                        break;
                    }

                    if (startIndex < 0)
                    {
                        // No frame start was found in the complete scanned window. Keep only a short
                        // suffix in case the next chunk contains the missing header/checksum bytes.
                        int keep = Math.Min(3, _incomingBuffer.Count);
                        // Keeping 3 bytes lets a frame whose first bytes ended this chunk be
                        // completed by the next one.
                        if (_incomingBuffer.Count > keep)
                        {
                            _incomingBuffer.RemoveRange(0, _incomingBuffer.Count - keep);
                        }
                        break;
                    }

                    // Everything in front of the chosen start is discarded; at most 64 of those
                    // bytes are previewed in the debug log.
                    if (startIndex > 0)
                    {
                        if (DebugLogging)
                        {
                            int preview = Math.Min(startIndex, MaxLoggedByteCount);
                            byte[] dropped = _incomingBuffer.GetRange(0, preview).ToArray();
                            LogDebug($"Dropped {startIndex} stray bytes while resyncing: {FormatBytes(dropped)}");
                        }
                        _incomingBuffer.RemoveRange(0, startIndex);
                    }

                    // Need start + checksum + length + type at minimum.
                    if (_incomingBuffer.Count < 4)
                    {
                        break;
                    }

                    // Data-byte count excluding the 4-byte preamble/framing.
                    byte count = _incomingBuffer[2];
                    // For example, a count of 5 gives a 9-byte frame. Since the count is one byte,
                    // frames run from 4 to 259 bytes.
                    int packetLength = 4 + count;
                    if (packetLength <= 0 || packetLength > 4096)
                    {
                        if (DebugLogging)
                        {
                            int previewCount = Math.Min(_incomingBuffer.Count, MaxLoggedByteCount);
                            LogDebug($"Invalid packet length {packetLength}; resyncing. Buffer head: {FormatBytes(_incomingBuffer.GetRange(0, previewCount).ToArray())}");
                        }
                        // Removing just the first byte lets the next pass rescan from the
                        // following position.
                        _incomingBuffer.RemoveAt(0);
                        continue;
                    }

                    // An incomplete frame stays in the buffer until more bytes arrive.
                    if (_incomingBuffer.Count < packetLength)
                    {
                        break;
                    }

                    packetBytes = _incomingBuffer.GetRange(0, packetLength).ToArray();
                    _incomingBuffer.RemoveRange(0, packetLength);
                }

                // Frames accepted only because their type byte is known are warned about, but
                // still parsed.
                if (packetBytes.Length >= 4 && packetBytes[0] != 0x00 && packetBytes[0] != 0xEB)
                {
                    LogWarning($"Non-standard checksum/start byte 0x{packetBytes[0]:X2} for {GetMessageName(packetBytes[1])}; parsing anyway.");
                }

                LogDebug($"RX {packetBytes.Length} bytes: {FormatBytes(packetBytes)}");
                // Each complete frame is handled before the next one is cut, so handlers see
                // frames in arrival order.
                HandlePacket(packetBytes);
            }
        }

        /// <summary>
        /// Dispatch order: suppressed heartbeat duplicates first, then READY frames, then error
        /// frames, and anything else to HandleStandardPacket.
        /// </summary>
        private void HandlePacket(byte[] packet)
        {
            if (packet == null || packet.Length < 4)
            {
                return;
            }

            // The suppression check comes first so that frames the heartbeat parser has already
            // handled are not handled a second time.
            if (TrySuppressHeartbeatPacket(packet))
            {
                return;
            }

            if (IsSerialReadyPacket(packet))
            {
                HandleReadyPacket(packet);
                return;
            }

            if (packet[1] == SerialErrorPacketType && IsSerialErrorPacket(packet))
            {
                HandleErrorPacket(packet);
                return;
            }

            HandleStandardPacket(packet);
        }

        /// <summary>
        /// Accepts frames like 00 01 01 00 01: READY type, zero byte at offset 3, a data length of
        /// at least 1 that the array covers, and a first value of 0 or 1.
        /// </summary>
        private static bool IsSerialReadyPacket(byte[] packet)
        {
            if (packet == null || packet.Length < 5)
            {
                return false;
            }
            if (packet[1] != SerialReadyPacketType)
            {
                return false;
            }
            if (packet[3] != 0)
            {
                return false;
            }
            byte dataLength = packet[2];
            if (dataLength < 1 || packet.Length < 4 + dataLength)
            {
                return false;
            }
            byte readyValue = packet[4];
            return readyValue == SerialExitStateValue || readyValue == 0x01;
        }

        /// <summary>
        /// Checks only the type, a length byte of 1 and the zero byte; the value itself is not
        /// checked.
        /// </summary>
        private static bool IsSerialBatteryPacket(byte[] packet)
        {
            if (packet == null || packet.Length < 5)
            {
                return false;
            }

            return packet[1] == SerialBatteryPacketType
                && packet[2] == 0x01
                && packet[3] == 0x00;
        }

        /// <summary>
        /// Only the type byte is checked; the length byte is not compared with the array length.
        /// </summary>
        private static bool IsSerialErrorPacket(byte[] packet)
        {
            if (packet == null || packet.Length < 4)
            {
                return false;
            }
            if (!IsSerialErrorPacketType(packet[1]))
            {
                return false;
            }

            return true;
        }

        private static bool IsSerialErrorPacketType(byte messageType)
        {
            return messageType == SerialErrorPacketType;
        }

        /// <summary>
        /// Only the oldest queued entry is compared. If the packet does not match it, the queue is
        /// left as it is and the packet is processed normally, so an entry stays until a matching
        /// packet arrives or the parser is reset.
        /// </summary>
        private bool TrySuppressHeartbeatPacket(byte[] packet)
        {
            lock (_heartbeatLock)
            {
                if (_heartbeatSuppressionQueue.Count == 0)
                {
                    return false;
                }

                byte expectedType = _heartbeatSuppressionQueue.Peek();
                if (IsHeartbeatSuppressionMatch(expectedType, packet))
                {
                    _heartbeatSuppressionQueue.Dequeue();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each known type reuses its packet validator; any other type matches on the type byte
        /// alone.
        /// </summary>
        private static bool IsHeartbeatSuppressionMatch(byte expectedType, byte[] packet)
        {
            switch (expectedType)
            {
                case SerialReadyPacketType:
                    return IsSerialReadyPacket(packet);
                case SerialBatteryPacketType:
                    return IsSerialBatteryPacket(packet);
                case SerialErrorPacketType:
                    return IsSerialErrorPacket(packet);
                default:
                    return packet != null && packet.Length >= 2 && packet[1] == expectedType;
            }
        }

        /// <summary>
        /// Each READY packet refreshes the watchdog, reports inbound activity and is forwarded to
        /// ConnectionManager, duplicates included; the duplicate and stale-readiness checks only
        /// change what is logged.
        /// </summary>
        private void HandleReadyPacket(byte[] packet)
        {
            TouchHeartbeat();
            NotifyConnectionManagerSerialInbound();
            // A READY frame of only four bytes is treated as value 0.
            byte readyValue = packet.Length >= 5 ? packet[4] : (byte)0;
            bool wasAwaitingReadyPulse = _awaitingReadyPulse;
            bool managerReportsDeviceNotReady = _connectionManagerRef != null && !_connectionManagerRef.bIsDeviceReady;
            bool localReadyIsStale = _connectionManagerRef != null && !_connectionManagerRef.bIsDeviceReadyLocal;
            bool forceReadyRefresh = readyValue == 0x01 && (managerReportsDeviceNotReady || localReadyIsStale);
            // Duplicate means verified, the same value as last time, and no pending 0x14 write.
            if (_verified && readyValue == _lastReadyValue && !wasAwaitingReadyPulse)
            {
                if (forceReadyRefresh)
                {
                    LogDebug("Ready packet 1 received while ConnectionManager reports not-ready; forcing readiness resync.");
                }
                else
                {
                    LogDebug($"Ready packet {readyValue} duplicate; forwarding.");
                }
            }
            _lastReadyValue = readyValue;
            // Any READY packet ends the wait raised by SendRaw for a 0x14 write.
            _awaitingReadyPulse = false;
            LogDebug($"Ready packet value {readyValue}.");
            if (_connectionManagerRef == null)
            {
                return;
            }
            // The callback posted to the main thread receives a one-byte list holding the READY
            // value.
            MainThreadDispatcher.ExecuteOnMainThread(() =>
            {
                ConnectionManager connectionManager = _connectionManagerRef;
                var buffer = new System.Collections.Generic.List<byte> { readyValue };
                connectionManager.OnDeviceReadyStateNotify(buffer);
            });
        }

        /// <summary>
        /// The watchdog and activity notification are updated before the length check, so even a
        /// short battery frame counts as a heartbeat.
        /// </summary>
        private void HandleBatteryPacket(byte[] packet)
        {
            TouchHeartbeat();
            NotifyConnectionManagerSerialInbound();

            if (packet == null || packet.Length < 5)
            {
                return;
            }

            // A separate copy of the frame is passed to the main-thread callback.
            byte[] dispatchCopy = new byte[packet.Length];
            Array.Copy(packet, dispatchCopy, packet.Length);
            LogDebug($"Battery heartbeat value {packet[4]}.");
            MainThreadDispatcher.ExecuteOnMainThread(() =>
            {
                SELDEREXMessage.ReceiveMessage(dispatchCopy);
            });
        }

        /// <summary>
        /// The bytes after the 4-byte header are the error data; an empty array means the device
        /// reports no active error, and it is still forwarded to ConnectionManager.
        /// </summary>
        private void HandleErrorPacket(byte[] packet)
        {
            TouchHeartbeat();

            NotifyConnectionManagerSerialInbound();

            int dataLength = Math.Max(0, packet.Length - 4);
            byte[] errorData = new byte[dataLength];
            if (dataLength > 0)
            {
                Array.Copy(packet, 4, errorData, 0, dataLength);
            }
            if (dataLength == 0)
            {
                LogDebug("Device error heartbeat indicates no active error.");
            }
            else
            {
                LogWarning($"Device error packet: {FormatBytes(errorData)}");
            }

            if (_connectionManagerRef == null)
            {
                return;
            }
            MainThreadDispatcher.ExecuteOnMainThread(() =>
            {
                _connectionManagerRef.RaiseErrorUpdateResponse(errorData);
            });
        }

        /// <summary>
        /// Device-state responses (type 0x0F) are handled locally: they verify the link or
        /// acknowledge the exit state and are not dispatched. Other frames go to SELDEREXMessage
        /// unless they are heartbeat types or request echoes.
        /// </summary>
        private void HandleStandardPacket(byte[] packet)
        {
            bool isDeviceStateResponse = packet[1] == 0x0F;
            if (isDeviceStateResponse)
            {
                byte responseState = packet.Length >= 5 ? packet[4] : (byte)0;
                // Wakes a Disconnect that is waiting for this acknowledgement.
                if (responseState == SerialExitStateValue)
                {
                    _serialExitAcknowledged.Set();
                    LogDebug($"Device acknowledged serial exit state 0x{SerialExitStateValue:X2}.");
                }

                // This is the point where the handshake succeeds; WaitForVerification polls
                // _verified after each chunk.
                if (responseState == SerialModeStateValue)
                {
                    if (!_verified)
                    {
                        LogDebug($"Device reported serial state {responseState}. Verification complete.");
                    }
                    _verified = true;
                }
                else if (responseState == SerialReadyPacketType)
                {
                    LogWarning($"Device reported state 0x{SerialReadyPacketType:X2} while serial transport expects state 0x{SerialModeStateValue:X2}.");
                }
            }

            // Before verification, only state responses count as inbound activity for the
            // watchdog.
            if (_verified || isDeviceStateResponse)
            {
                TouchHeartbeat();
                NotifyConnectionManagerSerialInbound();
            }

            // Reached only by state responses carrying a value other than serial mode while
            // unverified, since the serial-mode value has just set _verified.
            if (!_verified && isDeviceStateResponse)
            {
                LogDebug("Ignoring device state response before verification completes.");
                return;
            }

            if (isDeviceStateResponse)
            {
                LogSerialStateOnly(packet);
                return;
            }

            // Frames typed like READY or like the exit value that reach here were not accepted as
            // heartbeats, and are dropped.
            if (packet[1] == SerialReadyPacketType || packet[1] == SerialExitStateValue)
            {
                LogDebug($"Ignoring serial heartbeat packet type {GetMessageName(packet[1])}.");
                return;
            }

            // The device's echo of a request is dropped here, so only the matching response
            // reaches SELDEREXMessage.
            if (IsRequestMessage(packet[1]) || MessageQueueManager.IsPendingRequestEcho(packet[1]))
            {
                LogDebug($"Ignoring request echo packet type {GetMessageName(packet[1])}.");
                return;
            }

            // Frames that reach this point are dispatched whether or not the handshake has
            // completed.
            byte[] dispatchCopy = new byte[packet.Length];
            Array.Copy(packet, dispatchCopy, packet.Length);
            LogDebug($"Dispatching packet type {GetMessageName(packet[1])} ({packet.Length} bytes).");

            MainThreadDispatcher.ExecuteOnMainThread(() =>
            {
                SELDEREXMessage.ReceiveMessage(dispatchCopy);
            });
        }

        /// <summary>
        /// Posts one notification per heartbeat-class packet, and per standard packet once the link
        /// is verified.
        /// </summary>
        private void NotifyConnectionManagerSerialInbound()
        {
            if (_connectionManagerRef == null)
            {
                return;
            }

            MainThreadDispatcher.ExecuteOnMainThread(() => _connectionManagerRef.NotifySerialInboundActivity());
        }

        /// <summary>
        /// Message types treated as request echoes whenever they arrive as inbound frames.
        /// </summary>
        private static bool IsRequestMessage(byte messageType)
        {
            switch ((MessageTypes)messageType)
            {
                case MessageTypes.FIRMWARE_VERSION_REQUEST:
                case MessageTypes.DEVICE_NAME_REQUEST:
                case MessageTypes.DEVICE_SERIAL_NUMBER_REQUEST:
                case MessageTypes.DEVICE_VERSION_REQUEST:
                case MessageTypes.DEVICE_BATTERY_LEVEL_REQUEST:
                case MessageTypes.DEVICE_STATE_REQUEST:
                case MessageTypes.DEVICE_GET_PRESSURE_REQUEST:
                case MessageTypes.NO_COMMAND_1:
                case MessageTypes.CARTRIDGE_FIRE_COUNT_REQUEST:
                case MessageTypes.CARTRIDGE_S_MAX_T_REQUEST:
                case MessageTypes.CARTRIDGE_SCENT_NAMES_REQUEST:
                case MessageTypes.CARTRIDGE_FILL_DATE_REQUEST:
                case MessageTypes.CARTRIDGE_SERIAL_NUMBER_REQUEST:
                case MessageTypes.CARTRIDGE_SCENT_PACK_NAME_REQUEST:
                case MessageTypes.MFG_CARTRIDGE_SCALAR_REQUEST:
                case MessageTypes.MFG_CARTRIDGE_SCENT_VERSION_REQUEST:
                case MessageTypes.CARTRIDGE_FIRST_USE_DATE_REQUEST:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a DEVICE_SET_STATE message whose one payload byte is the requested state.
        /// </summary>
        private bool SendDeviceState(byte value)
        {
            LogDebug($"TX DEVICE_SET_STATE -> 0x{value:X2}");
            byte[] payload = new byte[] { value };
            byte[] message = SELDEREXMessage.CreateMessage(MessageTypes.DEVICE_SET_STATE, -1, payload);
            return SendRaw(message);
        }

        private bool RequestDeviceState()
        {
            LogDebug("TX DEVICE_STATE_REQUEST");
            byte[] message = SELDEREXMessage.CreateMessage(MessageTypes.DEVICE_STATE_REQUEST, -1, (byte[])null);
            return SendRaw(message);
        }

        /// <summary>
        /// Sends a fully-formed packet that already includes header/length/checksum.
        /// </summary>
        public bool SendRaw(byte[] packet)
        {
            // An empty or null packet is rejected before the lock is taken.
            if (packet == null || packet.Length == 0)
            {
                return false;
            }

            // Only the type byte at offset 1 is checked.
            bool isReadyRequest = packet.Length > 1 && packet[1] == 0x14;

            // Writes are serialized under _portLock, so the handle cannot be closed or swapped by
            // Connect, Disconnect or a transport failure in the middle of a write.
            lock (_portLock)
            {
                if (_serialHandle == IntPtr.Zero)
                {
                    LogWarning("SendRaw attempted without an open port.");
                    return false;
                }

                // Set the flag BEFORE sending so the echo (which may arrive within microseconds) is
                // recognised as a mode-activation response and dispatched rather than filtered.
                // Cleared again if the write fails (the mode was never confirmed).
                if (isReadyRequest)
                {
                    _awaitingReadyPulse = true;
                }

                try
                {
                    LogDebug($"TX {packet.Length} bytes: {FormatBytes(packet)}");
                    // A short write has already started a transport-failure teardown inside
                    // WriteAll before this returns false.
                    bool writeSuccess = WriteAll(packet, packet.Length);

                    if (!writeSuccess && isReadyRequest)
                    {
                        _awaitingReadyPulse = false;
                    }

                    return writeSuccess;
                }
                catch (Exception e)
                {
                    if (isReadyRequest)
                    {
                        _awaitingReadyPulse = false;
                    }

                    LogWarning("Write failed: " + e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// One native write with a 1000 ms timeout. Anything short of the full length tears the
        /// link down. TriggerTransportFailureDisconnect takes _portLock again, which is allowed
        /// because C# monitors are reentrant for the thread that already holds them.
        /// </summary>
        private bool WriteAll(byte[] packet, int length)
        {
            if (_serialHandle == IntPtr.Zero)
            {
                return false;
            }

            int written = SerialNative.Write(_serialHandle, packet, length, PortPresenceCheckIntervalMs);
            if (written != length)
            {
                LogWarning($"Write failed (wrote {written}/{length}): {SerialNative.GetLastError()}");
                TriggerTransportFailureDisconnect("Write operation failed.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only closes the handle and logs errors, appending native error text when there is any.
        /// Callers follow it with CleanupPort, which zeroes the handle.
        /// </summary>
        private void TryCloseHandleNoThrow(string context)
        {
            if (_serialHandle == IntPtr.Zero)
            {
                return;
            }

            try
            {
                SerialNative.Close(_serialHandle);
            }
            catch (Exception e)
            {
                string nativeError = SerialNative.GetLastError();
                if (!string.IsNullOrEmpty(nativeError))
                {
                    LogWarning($"Failed to close serial handle ({context}): {e.Message}. Native error: {nativeError}");
                }
                else
                {
                    LogWarning($"Failed to close serial handle ({context}): {e.Message}");
                }
            }
        }

        /// <summary>
        /// Gracefully closes the serial connection.
        /// </summary>
        public void Disconnect()
        {
            // Can be called with no port open: each step checks its own state, and the trailing
            // resets run regardless.
            LogDebug("Disconnect invoked.");

            bool sentGracefulExit = false;
            bool waitForRestartAck = false;
            Thread readThread = null;

            lock (_portLock)
            {
                // Set first, so ReadLoop and TriggerTransportFailureDisconnect treat errors caused
                // by the teardown as expected.
                _isClosing = true;

                readThread = _readThread;

                if (_serialHandle != IntPtr.Zero && _verified)
                {
                    _serialExitAcknowledged.Reset();
                    try
                    {
                        sentGracefulExit = SendDeviceState(SerialExitStateValue);
                        // The acknowledgement can only arrive through ReadLoop, so it is waited
                        // for only when the exit write succeeded and a live reader is running.
                        waitForRestartAck = sentGracefulExit && _isRunning && readThread != null && readThread.IsAlive;
                    }
                    catch (Exception e)
                    {
                        LogWarning("Failed to send serial exit state: " + e.Message);
                    }
                }
            }

            // Outside the lock, give the reader thread a bounded chance to consume
            // exit-state ACK and return the device to normal operation.
            if (waitForRestartAck)
            {
                // The wait happens outside _portLock, so the lock is not held for up to 500 ms.
                if (!_serialExitAcknowledged.Wait(GracefulDisconnectResponseTimeoutMs))
                {
                    LogWarning(
                        $"Device did not acknowledge serial exit state within " +
                        $"{GracefulDisconnectResponseTimeoutMs} ms; closing the transport.");
                }
            }
            else if (sentGracefulExit)
            {
                // With no reader to confirm the exit state, a fixed 20 ms pause follows the write
                // instead.
                Thread.Sleep(20);
            }

            lock (_portLock)
            {
                _isRunning = false;
            }
            // The reader gets 200 ms to leave after _isRunning drops; if it is still alive after
            // that, it is interrupted.
            if (readThread != null && readThread.IsAlive &&
    !readThread.Join(200))
            {
                // Fallback for HIDAPI-style reads that can stay blocked after close.
                readThread.Interrupt();
            }
            // Cleared only if no other thread has replaced the reference in the meantime.
            if (ReferenceEquals(_readThread, readThread))
            {
                _readThread = null;
            }

            lock (_portLock)
            {
                if (_serialHandle != IntPtr.Zero)
                {
                    TryCloseHandleNoThrow("disconnect");
                }

                // Runs even when the handle was already zero, so the port name and baud rate are
                // always reset.
                CleanupPort();
            }

            lock (_bufferLock)
            {
                _incomingBuffer.Clear();
            }

            _verified = false;
            _awaitingReadyPulse = false;
            _lastReadyValue = 0;
            _hasSeenHeartbeat = false;
            _lastHeartbeatTick = 0;
            _heartbeatWatchdogStartTick = 0;
            ResetHeartbeatParser();
            CloseRawFileLog();
            // Cleared last, together with the disconnect flag, so the next connection's failures
            // are reported again.
            _isClosing = false;
            _disconnectSignalQueued = 0;
            LogDebug("Serial connection closed.");
        }

        /// <summary>
        /// Every caller holds _portLock. Only the references are reset; closing the native handle
        /// is TryCloseHandleNoThrow's job.
        /// </summary>
        private void CleanupPort()
        {
            _serialHandle = IntPtr.Zero;
            _activePortName = null;
            _activeBaudRate = DefaultBaudRate;
            LogDebug("Serial port reference reset.");
        }

        /// <summary>
        /// Comparing by subtraction handles the wrap of Environment.TickCount. For example, with
        /// the next check due at 2,147,483,000 and the clock wrapped to -2,147,483,000, the
        /// difference wraps to 1,296, so the check is due.
        /// </summary>
        private bool ShouldCheckPortPresence()
        {
            int nowTick = Environment.TickCount;
            if ((nowTick - _nextPortPresenceCheckTick) < 0)
            {
                return false;
            }

            _nextPortPresenceCheckTick = nowTick + PortPresenceCheckIntervalMs;
            return true;
        }

        /// <summary>
        /// Returns false only when enumeration succeeds and no listed port matches the active name
        /// (ignoring case); an empty name counts as present.
        /// </summary>
        private bool IsActivePortStillPresent()
        {
            string targetPort = _activePortName;
            if (string.IsNullOrWhiteSpace(targetPort))
            {
                return true;
            }

            try
            {
                string[] currentPorts = SerialNative.GetPorts();
                for (int i = 0; i < currentPorts.Length; i++)
                {
                    if (string.Equals(currentPorts[i], targetPort, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Do not force a disconnect when enumeration fails transiently.
                LogDebug("Port presence check failed; keeping connection alive. Reason: " + e.Message);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Tears down at most once per connection: the Interlocked swap lets only the first caller
        /// proceed. It can be called from the reader thread or from any writing thread, and the
        /// manager is told on the main thread.
        /// </summary>
        private void TriggerTransportFailureDisconnect(string reason)
        {
            if (_isClosing)
            {
                return;
            }

            // The flag stays at 1 until Connect or Disconnect resets it, which also stops ReadLoop
            // from sending its own exit notification.
            if (Interlocked.Exchange(ref _disconnectSignalQueued, 1) == 1)
            {
                return;
            }

            LogWarning(reason);

            lock (_portLock)
            {
                // Teardown happens under _portLock so it cannot interleave with a write or with
                // Disconnect; _isClosing is set only for this section and cleared before the lock
                // is released.
                _isClosing = true;
                _isRunning = false;
                _verified = false;
                _hasSeenHeartbeat = false;

                TryCloseHandleNoThrow("transport-failure");
                CleanupPort();

                _isClosing = false;
            }

            lock (_bufferLock)
            {
                _incomingBuffer.Clear();
            }

            _awaitingReadyPulse = false;
            _lastReadyValue = 0;
            _lastHeartbeatTick = 0;
            _heartbeatWatchdogStartTick = 0;
            ResetHeartbeatParser();
            CloseRawFileLog();

            if (_connectionManagerRef != null)
            {
                MainThreadDispatcher.ExecuteOnMainThread(() =>
                {
                    _connectionManagerRef.QueueDisconnectReason("SerialTransportFailure:" + reason);
                    _connectionManagerRef.Disconnected();
                });
            }
        }

        /// <summary>
        /// Called for every READY, battery and error packet, and for standard packets that count as
        /// activity.
        /// </summary>
        private void TouchHeartbeat()
        {
            _lastHeartbeatTick = Environment.TickCount;
            _hasSeenHeartbeat = true;
        }

        /// <summary>
        /// Two phases, active only when the watchdog is enabled and the link is verified. Example
        /// with defaults: verified at tick 10,000 with no heartbeat, then at tick 13,050 the
        /// silence of 3,050 ms exceeds the 3,000 ms grace. After the first heartbeat, 2,500 ms of
        /// silence is the limit.
        /// </summary>
        private bool IsHeartbeatTimedOut(out int silenceMs)
        {
            silenceMs = 0;
            if (!HeartbeatWatchdogEnabled)
            {
                return false;
            }

            if (!_verified)
            {
                return false;
            }

            int graceMs = Math.Max(0, HeartbeatStartupGraceMs);
            int timeoutMs = Math.Max(0, HeartbeatTimeoutMs);
            int nowTick = Environment.TickCount;

            if (!_hasSeenHeartbeat)
            {
                silenceMs = nowTick - _heartbeatWatchdogStartTick;
                return graceMs > 0 && silenceMs > graceMs;
            }

            silenceMs = nowTick - _lastHeartbeatTick;
            return timeoutMs > 0 && silenceMs > timeoutMs;
        }

        /// <summary>
        /// Enumerates serial ports available on this machine (Windows: COM#, macOS/Linux: /dev/tty.*).
        /// </summary>
        public string[] GetAvailablePorts()
        {
            // Names from port metadata are de-duplicated without regard to case. Only when that
            // yields nothing are the plain port names used, and those are not de-duplicated.
            // Enumeration errors return an empty array.
            try
            {
                SerialPortMetadata[] portMetadata = SerialNative.GetPortMetadata();
                List<string> ports = new List<string>();
                HashSet<string> uniquePorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                for (int i = 0; i < portMetadata.Length; i++)
                {
                    string portName = portMetadata[i]?.PortName;
                    if (string.IsNullOrWhiteSpace(portName))
                    {
                        continue;
                    }

                    if (uniquePorts.Add(portName))
                    {
                        ports.Add(portName);
                    }
                }

                if (ports.Count == 0)
                {
                    ports.AddRange(SerialNative.GetPorts());
                }

                string[] portArray = ports.ToArray();
                // The sort is ordinal and ignores case, so COM10 sorts before COM2.
                Array.Sort(portArray, StringComparer.OrdinalIgnoreCase);
                LogDebug($"Available ports: {(portArray.Length > 0 ? string.Join(", ", portArray) : "<none>")}");
                return portArray;
            }
            catch (Exception e)
            {
                LogWarning("Failed to enumerate ports: " + e.Message);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Unlike GetAvailablePorts, the result holds only supported adapters, in auto-connect
        /// score order rather than alphabetical order.
        /// </summary>
        public string[] GetAvailableSupportedPorts()
        {
            try
            {
                AutoConnectPortCandidate[] candidates = GetAutoConnectCandidates(false);
                string[] ports = new string[candidates.Length];
                for (int i = 0; i < candidates.Length; i++)
                {
                    ports[i] = candidates[i].PortName;
                }
                return ports;
            }
            catch (Exception e)
            {
                LogWarning("Failed to enumerate supported serial adapters: " + e.Message);
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Scores each port, then sorts by score. Each token list adds its weight at most once per
        /// port. Example: a supported adapter whose hardware id contains a preferred token and
        /// whose service matches scores 1000 + 500 + 120 = 1620, while an unmatched COM1 scores
        /// -200.
        /// </summary>
        private AutoConnectPortCandidate[] GetAutoConnectCandidates(bool includeUnrelatedPorts)
        {
            SerialPortMetadata[] metadata = SerialNative.GetPortMetadata();
            if (metadata == null || metadata.Length == 0)
            {
                return Array.Empty<AutoConnectPortCandidate>();
            }

            Dictionary<string, AutoConnectPortCandidate> byPort = new Dictionary<string, AutoConnectPortCandidate>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < metadata.Length; i++)
            {
                SerialPortMetadata port = metadata[i];
                if (port == null || string.IsNullOrWhiteSpace(port.PortName))
                {
                    continue;
                }

                // Without includeUnrelatedPorts, ports that are not supported adapters are skipped
                // before scoring.
                bool supportedAdapter = IsSupportedSerialAdapter(port);
                if (!supportedAdapter && !includeUnrelatedPorts)
                {
                    continue;
                }

                int score = 0;
                List<string> reasons = new List<string>(6);

                if (supportedAdapter)
                {
                    score += 1000;
                    reasons.Add($"supported:{SupportedUsbVendorIdToken}+{SupportedUsbProductIdToken}");
                }

                // Only HardwareId is searched here, so a supported adapter whose tokens appear
                // only in InstanceId misses this bonus.
                if (TryMatchToken(port.HardwareId, PreferredHardwareIdTokens, out string hardwareIdHit))
                {
                    score += 500;
                    reasons.Add($"hw:{hardwareIdHit}");
                }

                if (TryMatchToken(port.FriendlyName, PreferredFriendlyNameTokens, out string friendlyNameHit))
                {
                    score += 220;
                    reasons.Add($"name:{friendlyNameHit}");
                }

                if (TryMatchToken(port.Service, PreferredServiceTokens, out string serviceHit))
                {
                    score += 120;
                    reasons.Add($"svc:{serviceHit}");
                }

                if (TryMatchToken(port.Manufacturer, PreferredManufacturerTokens, out string manufacturerHit))
                {
                    score += 140;
                    reasons.Add($"mfg:{manufacturerHit}");
                }

                if (TryMatchToken(port.DriverProvider, PreferredProviderTokens, out string providerHit))
                {
                    score += 80;
                    reasons.Add($"provider:{providerHit}");
                }

                if (TryMatchToken(port.FriendlyName, DeprioritizedFriendlyNameTokens, out string friendlyDepriorityHit))
                {
                    score -= 120;
                    reasons.Add($"deprioritized:{friendlyDepriorityHit}");
                }

                // COM1 and COM2 are penalised; names that are not COM ports get int.MaxValue here
                // and no penalty.
                int comNumber = GetComPortNumber(port.PortName);
                if (comNumber == 1 || comNumber == 2)
                {
                    score -= 200;
                    reasons.Add("legacy-com");
                }

                // The label affects only the Reason text in the log; ordering comes from the sort
                // below.
                if (score == 0)
                {
                    // Deterministic order for otherwise unmatched ports.
                    reasons.Add("neutral");
                }

                // The dictionary ignores case, so a later metadata entry for the same port name
                // replaces the earlier one.
                byPort[port.PortName] = new AutoConnectPortCandidate
                {
                    PortName = port.PortName,
                    Score = score,
                    Reason = string.Join(", ", reasons)
                };
            }

            if (byPort.Count == 0)
            {
                return Array.Empty<AutoConnectPortCandidate>();
            }

            List<AutoConnectPortCandidate> sorted = new List<AutoConnectPortCandidate>(byPort.Values);
            // Ordering: higher score first, then lower COM number (ports that are not COM ports
            // come after COM ports), then name ignoring case.
            sorted.Sort((a, b) =>
            {
                int byScore = b.Score.CompareTo(a.Score);
                if (byScore != 0)
                {
                    return byScore;
                }

                int byCom = GetComPortNumber(a.PortName).CompareTo(GetComPortNumber(b.PortName));
                if (byCom != 0)
                {
                    return byCom;
                }

                return StringComparer.OrdinalIgnoreCase.Compare(a.PortName, b.PortName);
            });

            string mode = includeUnrelatedPorts ? "exhaustive" : "supported adapters only";
            LogDebug("AutoConnect candidate order (" + mode + "): " + BuildCandidateLog(sorted));
            return sorted.ToArray();
        }

        private static bool IsSupportedSerialAdapter(SerialPortMetadata metadata)
        {
            if (metadata == null)
            {
                return false;
            }

            // The two identity strings are joined, so each token may appear in either one.
            string hardwareIdentity = (metadata.HardwareId ?? string.Empty)
                                      + " "
                                      + (metadata.InstanceId ?? string.Empty);

            return hardwareIdentity.IndexOf(SupportedUsbVendorIdToken, StringComparison.OrdinalIgnoreCase) >= 0
                   && hardwareIdentity.IndexOf(SupportedUsbProductIdToken, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Case-insensitive substring match that reports the first token in array order; empty
        /// tokens are skipped.
        /// </summary>
        private static bool TryMatchToken(string value, string[] tokens, out string matchedToken)
        {
            matchedToken = null;
            if (string.IsNullOrWhiteSpace(value) || tokens == null)
            {
                return false;
            }

            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i];
                if (string.IsNullOrEmpty(token))
                {
                    continue;
                }

                if (value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    matchedToken = token;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Parses the digits after a leading COM, so COM12 gives 12. An empty name, a bare COM,
        /// non-numeric text such as COMx, or a name like ttyUSB0 all give int.MaxValue.
        /// </summary>
        private static int GetComPortNumber(string portName)
        {
            if (string.IsNullOrWhiteSpace(portName))
            {
                return int.MaxValue;
            }

            if (!portName.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
            {
                return int.MaxValue;
            }

            if (portName.Length <= 3)
            {
                return int.MaxValue;
            }

            if (!int.TryParse(portName.Substring(3), out int value))
            {
                return int.MaxValue;
            }

            return value;
        }

        /// <summary>
        /// Produces entries like "COM5(score=1620, supported:VID_10C4+PID_EA60, svc:usbser)" joined
        /// by "; ".
        /// </summary>
        private static string BuildCandidateLog(List<AutoConnectPortCandidate> candidates)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return "<none>";
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < candidates.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append("; ");
                }

                AutoConnectPortCandidate candidate = candidates[i];
                builder.Append(candidate.PortName);
                builder.Append("(score=");
                builder.Append(candidate.Score);
                builder.Append(", ");
                builder.Append(candidate.Reason);
                builder.Append(')');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Scans known serial ports and tries to connect to any device responding with the SELDEREX handshake.
        /// </summary>
        public bool AutoConnect(int baudRate = DefaultBaudRate)
        {
            // The single-argument overload tries only supported adapters.
            return AutoConnect(baudRate, includeUnrelatedPorts: false);
        }

        /// <summary>
        /// Scans serial ports and connects to the first candidate that completes the SELDEREX handshake.
        /// </summary>
        /// <param name="baudRate">Connection baud rate.</param>
        /// <param name="includeUnrelatedPorts">
        /// If true, tries any present serial port. If false, only tries adapters
        /// using the fixed SiLabs USB/UART adapter identity.
        /// </param>
        public bool AutoConnect(int baudRate, bool includeUnrelatedPorts)
        {
            // Candidates are tried in score order through Connect, stopping at the first success.
            // After each failure the last non-empty connection reason is kept, so the reported
            // reason comes from the last candidate that recorded one.
            LastAutoConnectFailureReason = string.Empty;
            if (!SerialNative.IsAvailable)
            {
                LastAutoConnectFailureReason = "NativeSerialUnavailable";
                LogWarning($"AutoConnect cannot start because {SerialNative.PluginDescription} is unavailable or incompatible.");
                return false;
            }

            AutoConnectPortCandidate[] candidates;
            try
            {
                candidates = GetAutoConnectCandidates(includeUnrelatedPorts);
            }
            catch (Exception e)
            {
                LastAutoConnectFailureReason = BuildFailureReason("SerialEnumerationFailed", detail: e.Message);
                LogWarning("AutoConnect failed to enumerate serial adapters: " + e.Message);
                return false;
            }
            // An exhaustive scan with no metadata falls back to GetAvailablePorts, which itself
            // falls back to plain port names; these candidates keep the alphabetical order of that
            // list.
            if (candidates.Length == 0 && includeUnrelatedPorts)
            {
                string[] basePorts = GetAvailablePorts();
                List<AutoConnectPortCandidate> fallback = new List<AutoConnectPortCandidate>(basePorts.Length);
                for (int i = 0; i < basePorts.Length; i++)
                {
                    fallback.Add(new AutoConnectPortCandidate
                    {
                        PortName = basePorts[i],
                        Score = 0,
                        Reason = "fallback"
                    });
                }

                candidates = fallback.ToArray();
            }

            if (candidates.Length == 0)
            {
                LastAutoConnectFailureReason = includeUnrelatedPorts
                    ? "NoSerialPortsFound"
                    : "NoSupportedSerialAdapterFound";
                LogDebug(includeUnrelatedPorts
                    ? "AutoConnect found no present serial ports."
                    : "AutoConnect found no present adapter matching VID_10C4/PID_EA60.");
                return false;
            }

            for (int i = 0; i < candidates.Length; i++)
            {
                AutoConnectPortCandidate candidate = candidates[i];
                LogDebug($"AutoConnect attempting {candidate.PortName} @ {baudRate}. score={candidate.Score} ({candidate.Reason})");
                if (Connect(candidate.PortName, baudRate))
                {
                    LastAutoConnectFailureReason = string.Empty;
                    return true;
                }
                // Connect leaves the reason empty when it returns a port that was already open but
                // unverified, so the previous reason is kept in that case.
                if (!string.IsNullOrWhiteSpace(LastConnectionFailureReason))
                {
                    LastAutoConnectFailureReason = LastConnectionFailureReason;
                }
            }

            if (string.IsNullOrWhiteSpace(LastAutoConnectFailureReason))
            {
                LastAutoConnectFailureReason = "SerialAutoConnectFailed";
            }

            LogDebug("AutoConnect did not find a compatible device.");
            return false;
        }

        /// <summary>
        /// Joins the non-blank parts with colons after trimming them. For example,
        /// ("SerialHandshakeFailed", "COM5") gives "SerialHandshakeFailed:COM5", and a null reason
        /// falls back to "SerialAutoConnectFailed".
        /// </summary>
        private static string BuildFailureReason(string reason, string portName = null, string detail = null)
        {
            var sb = new StringBuilder(reason ?? "SerialAutoConnectFailed");
            if (!string.IsNullOrWhiteSpace(portName))
            {
                sb.Append(':');
                sb.Append(portName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(detail))
            {
                sb.Append(':');
                sb.Append(detail.Trim());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Destroying the component and disposing it both end in the same Disconnect path.
        /// </summary>
        protected virtual void OnDestroy()
        {
            Disconnect();
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Opens a capture file on first use. Each chunk is written and flushed at once. A write
        /// error closes the file, and the next chunk starts a new file with a new timestamp while
        /// capture stays enabled.
        /// </summary>
        private void WriteRawBytesToFile(byte[] data, int length)
        {
            if (data == null || length <= 0)
            {
                return;
            }

            lock (_rawFileLock)
            {
                EnsureRawFileLogOpenLocked();
                if (_rawFileStream == null)
                {
                    return;
                }

                try
                {
                    _rawFileStream.Write(data, 0, length);
                    _rawFileStream.Flush();
                }
                catch (Exception e)
                {
                    LogWarning("Failed writing raw serial bytes to file: " + e.Message);
                    CloseRawFileLogLocked();
                }
            }
        }

        /// <summary>
        /// Path is
        /// persistentDataPath/SELDEREX/SerialLogs/serial_rx_raw_&lt;timestamp&gt;_&lt;port&gt;.bin.
        /// FileMode.Create replaces a file with the same name, and FileShare.Read lets other
        /// readers open it while it is written. On failure both fields are left null, so the next
        /// chunk tries again.
        /// </summary>
        private void EnsureRawFileLogOpenLocked()
        {
            if (_rawFileStream != null)
            {
                return;
            }

            try
            {
                string rootDir = Path.Combine(Application.persistentDataPath, "SELDEREX", "SerialLogs");
                Directory.CreateDirectory(rootDir);

                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                // A port such as /dev/ttyUSB0 becomes _dev_ttyUSB0, since '/' is not allowed in
                // file names; an empty result becomes "unknown".
                string portToken = SanitizeFileToken(_activePortName);
                if (string.IsNullOrEmpty(portToken))
                {
                    portToken = "unknown";
                }

                string filename = $"serial_rx_raw_{timestamp}_{portToken}.bin";
                _rawFilePath = Path.Combine(rootDir, filename);
                _rawFileStream = new FileStream(_rawFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                SELDEREXLog.Info(SELDEREXLogCategory.Serial, $"Raw RX file logging started: {_rawFilePath}", this);
            }
            catch (Exception e)
            {
                _rawFileStream = null;
                _rawFilePath = null;
                LogWarning("Failed to open raw serial log file: " + e.Message);
            }
        }

        private void CloseRawFileLog()
        {
            lock (_rawFileLock)
            {
                CloseRawFileLogLocked();
            }
        }

        /// <summary>
        /// Must be called with _rawFileLock held. Errors while closing are ignored, and the path is
        /// cleared even when no stream was open.
        /// </summary>
        private void CloseRawFileLogLocked()
        {
            if (_rawFileStream != null)
            {
                try
                {
                    _rawFileStream.Flush();
                    _rawFileStream.Dispose();
                }
                catch
                {
                    // Best effort.
                }

                _rawFileStream = null;
            }

            _rawFilePath = null;
        }

        private void LogDebug(string message)
        {
            if (!DebugLogging)
            {
                return;
            }

            SELDEREXLog.Verbose(SELDEREXLogCategory.Serial, message, this);
        }

        /// <summary>
        /// Always emitted, whatever the DebugLogging and RawBufferLogging settings.
        /// </summary>
        private void LogWarning(string message)
        {
            // Warnings remain visible even when debug/raw diagnostics are disabled.
            SELDEREXLog.Warning(SELDEREXLogCategory.Serial, message, this);
        }

        /// <summary>
        /// Reports that a state response was consumed here rather than dispatched; nothing is
        /// logged unless DebugLogging is on.
        /// </summary>
        private void LogSerialStateOnly(byte[] packet)
        {
            if (!DebugLogging)
            {
                return;
            }

            LogDebug($"Consumed device state response locally: {FormatBytes(packet)}");
        }

        /// <summary>
        /// A negative length means the whole array. Output is hyphenated hex pairs from
        /// BitConverter, capped at 64 bytes; for example, 70 bytes gives 64 pairs followed by
        /// "...". A null or empty array, or length 0, gives "(empty)".
        /// </summary>
        private static string FormatBytes(byte[] data, int length = -1)
        {
            if (data == null || data.Length == 0 || length == 0)
            {
                return "(empty)";
            }

            int byteCount = length >= 0 ? Math.Min(length, data.Length) : data.Length;
            int previewCount = Math.Min(byteCount, MaxLoggedByteCount);
            string formatted = BitConverter.ToString(data, 0, previewCount);
            if (byteCount > previewCount)
            {
                return formatted + "...";
            }
            return formatted;
        }

        /// <summary>
        /// Returns the MessageTypes name for defined values; any other byte is returned as "0x"
        /// plus two uppercase hex digits.
        /// </summary>
        private static string GetMessageName(byte messageId)
        {
            if (Enum.IsDefined(typeof(MessageTypes), (int)messageId))
            {
                return ((MessageTypes)messageId).ToString();
            }
            return $"0x{messageId:X2}";
        }

        /// <summary>
        /// Trims the value, then replaces each character that is invalid in file names or is
        /// whitespace with an underscore.
        /// </summary>
        private static string SanitizeFileToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            char[] invalid = Path.GetInvalidFileNameChars();
            char[] chars = value.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0 || char.IsWhiteSpace(chars[i]))
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// One ranked port: its name, summed score and the comma-separated list of matches that
        /// produced the score.
        /// </summary>
        private sealed class AutoConnectPortCandidate
        {
            public string PortName;
            public int Score;
            public string Reason;
        }

        /// <summary>
        /// Case-insensitive substrings of the friendly name; a match adds 220 once, and the first
        /// token in this order is the one logged.
        /// </summary>
        private static readonly string[] PreferredFriendlyNameTokens =
        {
            "ION",
            "SELDEREX",
            "CP210",
            "SILICON LABS",
            "USB TO UART"
        };

        /// <summary>
        /// Searched only within HardwareId; a match adds 500.
        /// </summary>
        private static readonly string[] PreferredHardwareIdTokens =
        {
            SupportedUsbVendorIdToken,
            SupportedUsbProductIdToken,
            "CP210"
        };

        /// <summary>
        /// Matched against the port's Service value; a match adds 120.
        /// </summary>
        private static readonly string[] PreferredServiceTokens =
        {
            "silabser",
            "usbser"
        };

        /// <summary>
        /// Matched against the Manufacturer value; a match adds 140.
        /// </summary>
        private static readonly string[] PreferredManufacturerTokens =
        {
            "SILICON LABS",
            "SILICON LABORATORIES",
            "SELDEREX",
            "ION"
        };

        /// <summary>
        /// Matched against the DriverProvider value; a match adds 80.
        /// </summary>
        private static readonly string[] PreferredProviderTokens =
        {
            "SILICON LABS",
            "SILICON LABORATORIES",
            "MICROSOFT"
        };

        /// <summary>
        /// A friendly name containing either token loses 120, which can lower an otherwise matching
        /// port below other candidates.
        /// </summary>
        private static readonly string[] DeprioritizedFriendlyNameTokens =
        {
            "BLUETOOTH",
            "VIRTUAL"
        };
    }
}
