// Stand-in plumbing: the simulated ION device's side of a BLE connection made through the BleApi stand-in.
using System;
using System.Collections.Generic;

namespace Quarira.Stubs.Device
{
    public sealed class IonBleLink : IonLink
    {
        private readonly Action<string, byte[]> _notify;
        private readonly Action _lost;
        private readonly HashSet<string> _subscribed = new HashSet<string>();

        internal IonBleLink(SimulatedIonDevice device, Action<string, byte[]> notify, Action lost)
            : base(device)
        {
            _notify = notify;
            _lost = lost;
        }

        /// <summary>Turns notifications on; the device then reports the current ready, battery or error value.</summary>
        public bool Subscribe(string characteristicUuid)
        {
            if (!IsOpen)
            {
                return false;
            }

            lock (_subscribed)
            {
                _subscribed.Add(characteristicUuid);
            }

            switch (characteristicUuid)
            {
                case IonGatt.ReadyCharacteristic:
                    SendReady(Device.Ready);
                    break;
                case IonGatt.BatteryLevelCharacteristic:
                    SendBattery(Device.BatteryPercent);
                    break;
                case IonGatt.ErrorCharacteristic:
                    SendErrorStatus(Device.ErrorStatus);
                    break;
            }

            return true;
        }

        public void UnsubscribeAll()
        {
            lock (_subscribed)
            {
                _subscribed.Clear();
            }
        }

        /// <summary>A write from the host: frames on the ION write characteristic and SMP requests go to the device.</summary>
        public bool Write(string characteristicUuid, byte[] data)
        {
            if (!IsOpen)
            {
                return false;
            }

            if (characteristicUuid == IonGatt.WriteCharacteristic)
            {
                Feed(data, data.Length);
                return true;
            }

            if (characteristicUuid == IonGatt.SmpCharacteristic)
            {
                Device.HandleSmpWrite(data, this);
                return true;
            }

            return false;
        }

        internal override void SendFrame(byte[] frame)
        {
            Notify(IonGatt.DataCharacteristic, frame);
        }

        internal void SendSmp(byte[] frame)
        {
            Notify(IonGatt.SmpCharacteristic, frame);
        }

        internal override void SendReady(bool ready)
        {
            Notify(IonGatt.ReadyCharacteristic, new[] { ready ? (byte)1 : (byte)0 });
        }

        internal override void SendBattery(int percent)
        {
            Notify(IonGatt.BatteryLevelCharacteristic, new[] { (byte)percent });
        }

        internal override void SendErrorStatus(byte[] status)
        {
            Notify(IonGatt.ErrorCharacteristic, status.Length > 0 ? status : new byte[] { 0x00 });
        }

        internal override void Lose()
        {
            bool wasOpen = IsOpen;
            base.Lose();
            if (wasOpen)
            {
                _lost?.Invoke();
            }
        }

        private void Notify(string characteristicUuid, byte[] data)
        {
            lock (_subscribed)
            {
                if (!IsOpen || !_subscribed.Contains(characteristicUuid))
                {
                    return;
                }
            }

            _notify(characteristicUuid, (byte[])data.Clone());
        }
    }
}
