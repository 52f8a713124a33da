// Stand-in plumbing: one connection (USB serial or BLE) between the host and the simulated ION device.
using System.Collections.Generic;

namespace Quarira.Stubs.Device
{
    public abstract class IonLink
    {
        private readonly List<byte> _incoming = new List<byte>();

        protected IonLink(SimulatedIonDevice device)
        {
            Device = device;
        }

        public SimulatedIonDevice Device { get; }

        public bool IsOpen { get; private set; } = true;

        /// <summary>Sends one frame [0x00][type][len][0x00][data] to the host.</summary>
        internal abstract void SendFrame(byte[] frame);

        /// <summary>Tells the host the ready flag (BLE: ready characteristic; serial: a heartbeat).</summary>
        internal abstract void SendReady(bool ready);

        internal virtual void SendBattery(int percent)
        {
        }

        internal virtual void SendErrorStatus(byte[] status)
        {
        }

        /// <summary>Bytes written by the host; complete frames go to the device.</summary>
        internal void Feed(byte[] data, int length)
        {
            List<byte[]> frames = new List<byte[]>();
            lock (_incoming)
            {
                for (int i = 0; i < length; i++)
                {
                    _incoming.Add(data[i]);
                }

                while (_incoming.Count >= 4)
                {
                    if (_incoming[0] != 0x00 || _incoming[3] != 0x00)
                    {
                        _incoming.RemoveAt(0);
                        continue;
                    }

                    int total = 4 + _incoming[2];
                    if (_incoming.Count < total)
                    {
                        break;
                    }

                    frames.Add(_incoming.GetRange(0, total).ToArray());
                    _incoming.RemoveRange(0, total);
                }
            }

            foreach (byte[] frame in frames)
            {
                Device.HandleFrame(frame, this);
            }
        }

        internal void ClearIncoming()
        {
            lock (_incoming)
            {
                _incoming.Clear();
            }
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            OnClosed();
            Device.Detach(this);
        }

        protected virtual void OnClosed()
        {
        }

        /// <summary>The device went away (SimulatedIonDevice.Remove).</summary>
        internal virtual void Lose()
        {
            if (!IsOpen)
            {
                return;
            }

            IsOpen = false;
            OnClosed();
        }
    }
}
