// Stand-in plumbing: the simulated ION device's side of the USB serial port SIM0 (opened through the SerialNative stand-in).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Quarira.Stubs.Device
{
    public sealed class IonSerialLink : IonLink
    {
        public const int HeartbeatIntervalMs = 500;
        private const byte Delimiter = 0x0A;

        private readonly Queue<byte> _outgoing = new Queue<byte>();
        private readonly Timer _heartbeat;
        private volatile bool _serialMode;

        internal IonSerialLink(SimulatedIonDevice device)
            : base(device)
        {
            _heartbeat = new Timer(_ => { if (_serialMode) { SendHeartbeat(Device.Ready); } }, null, HeartbeatIntervalMs, HeartbeatIntervalMs);
        }

        /// <summary>True between DEVICE_SET_STATE 0x02 and 0x00: the device sends heartbeats.</summary>
        public bool SerialMode
        {
            get => _serialMode;
            internal set => _serialMode = value;
        }

        public bool Write(byte[] data, int length)
        {
            if (!IsOpen)
            {
                return false;
            }

            Feed(data, Math.Min(length, data.Length));
            return true;
        }

        /// <summary>Blocks up to timeoutMs for bytes from the device: count read, 0 on timeout, -1 once the link is gone.</summary>
        public int Read(byte[] buffer, int count, int timeoutMs)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            lock (_outgoing)
            {
                while (_outgoing.Count == 0)
                {
                    if (!IsOpen)
                    {
                        return -1;
                    }

                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return 0;
                    }

                    Monitor.Wait(_outgoing, left);
                }

                int read = 0;
                while (read < count && _outgoing.Count > 0)
                {
                    buffer[read++] = _outgoing.Dequeue();
                }

                return read;
            }
        }

        public void Purge()
        {
            lock (_outgoing)
            {
                _outgoing.Clear();
            }

            ClearIncoming();
        }

        internal override void SendFrame(byte[] frame)
        {
            Output(frame);
        }

        /// <summary>On serial the ready state travels in a heartbeat, sent at once.</summary>
        internal override void SendReady(bool ready)
        {
            if (_serialMode)
            {
                SendHeartbeat(ready);
            }
        }

        /// <summary>READY 00 01 01 00 VV 0A, BATTERY 00 0D 01 00 BB 0A (BB = percent*255/100), ERROR 00 3C LL 00 data 0A.</summary>
        private void SendHeartbeat(bool ready)
        {
            byte[] error = Device.ErrorStatus;
            var block = new List<byte> { 0x00, 0x01, 0x01, 0x00, ready ? (byte)1 : (byte)0, Delimiter };
            block.AddRange(new byte[] { 0x00, 0x0D, 0x01, 0x00, (byte)(Device.BatteryPercent * 255 / 100), Delimiter });
            block.AddRange(new byte[] { 0x00, 0x3C, (byte)error.Length, 0x00 });
            block.AddRange(error);
            block.Add(Delimiter);
            Output(block.ToArray());
        }

        private void Output(byte[] bytes)
        {
            lock (_outgoing)
            {
                if (!IsOpen)
                {
                    return;
                }

                foreach (byte b in bytes)
                {
                    _outgoing.Enqueue(b);
                }

                Monitor.PulseAll(_outgoing);
            }
        }

        protected override void OnClosed()
        {
            _serialMode = false;
            _heartbeat.Dispose();
            lock (_outgoing)
            {
                Monitor.PulseAll(_outgoing);
            }
        }
    }
}
