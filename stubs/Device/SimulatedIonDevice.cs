// Stand-in for the ION scent device itself: keeps its own state and answers the wire protocol over BLE (BleApi) and USB serial (SerialNative, port SIM0).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Quarira.Stubs.Device
{
    public sealed partial class SimulatedIonDevice
    {
        // Wire type bytes, copied from SELDEREX.API.MessageTypes (003_SELDEREX/src/SELDEREXPlugin/Runtime/API/MessageTypes.cs).
        private const byte FIRMWARE_VERSION_REQUEST = 0x02;
        private const byte FirmwareVersionResponse = 0x03; // MessageTypes.FirmwareVersion
        private const byte DEVICE_NAME_REQUEST = 0x04;
        private const byte DeviceName = 0x05;
        private const byte DEVICE_SERIAL_NUMBER_REQUEST = 0x06;
        private const byte DeviceSerialNumber = 0x07;
        private const byte DEVICE_VERSION_REQUEST = 0x08;
        private const byte DEVICE_VERSION_RESPONSE = 0x09;
        private const byte DEVICE_SET_STATE = 0x0B;
        private const byte DEVICE_BATTERY_LEVEL_REQUEST = 0x0C;
        private const byte DEVICE_BATTERY_LEVEL = 0x0D;
        private const byte DEVICE_STATE_REQUEST = 0x0E;
        private const byte DEVICE_STATE_RESPONSE = 0x0F;
        private const byte DEVICE_GET_PRESSURE_REQUEST = 0x10;
        private const byte DEVICE_PRESSURE_RESPONSE = 0x11;
        private const byte CARTRIDGE_FIRE_COUNT_REQUEST = 0x12;
        private const byte BurstCount = 0x13;
        private const byte ODORANT_COMMANDS = 0x14;
        private const byte CARTRIDGE_S_MAX_T_REQUEST = 0x15;
        private const byte IDENTIFY_MAX_BURST_CNT = 0x16;
        private const byte CARTRIDGE_SCENT_NAMES_REQUEST = 0x17;
        private const byte READ_SCENT_NAME = 0x18;
        private const byte CARTRIDGE_FILL_DATE_REQUEST = 0x19;
        private const byte CartridgeFillDate = 0x1A;
        private const byte CARTRIDGE_SERIAL_NUMBER_REQUEST = 0x1B;
        private const byte CartridgeSerialNumber = 0x1C;
        private const byte CARTRIDGE_SCENT_PACK_NAME_REQUEST = 0x1D;
        private const byte CartridgeScentPackName = 0x1E;
        private const byte CARTRIDGE_FIRST_USE_DATE_REQUEST = 0x1F;
        private const byte CartridgeFirstUseDate = 0x20;
        private const byte MFG_CARTRIDGE_SCALAR_REQUEST = 0x21;
        private const byte MFG_CARTRIDGE_SCALAR_RESPONSE = 0x22;
        private const byte MFG_CARTRIDGE_SCENT_VERSION_REQUEST = 0x23;
        private const byte MFG_CARTRIDGE_SCENT_VERSION_RESPONSE = 0x24;
        private const byte NO_COMMAND_1 = 0x25;
        private const byte ChannelColor = 0x26;
        private const byte ChannelData = 0x27;
        private const byte CHANNEL_DATA_RESPONSE = 0x28;
        private const byte TMaxT = 0x29;
        private const byte TMAXT_RESPONSE = 0x2A;
        private const byte Freq = 0x2B;
        private const byte FREQ_RESPONSE = 0x2C;
        private const byte GetUpdateStatus = 0x2D;
        private const byte UPDATE_STATUS_RESPONSE = 0x2E;
        private const byte AskOTACommand = 0x2F;
        private const byte DEVICE_SAVE_CSV_FILE = 0x30;
        private const byte CSV_SAVED_RESPONSE = 0x31;
        private const byte DeviceNameSet = 0x32;
        private const byte DeviceSerialNumberSet = 0x33;
        private const byte DEVICE_SET_LED_MODE = 52;
        private const byte DEVICE_SET_LED_BRIGHTNESS = 53;
        private const byte DEVICE_SET_SLEEP_TIMEOUT = 54;
        private const byte DeviceVersionSet = 0x37;
        private const byte CartridgeSerialNumberSet = 0x38;
        private const byte CartridgeFillDateSet = 0x39;
        private const byte CartridgeFirstUseDateSet = 0x3A;
        private const byte Toggle_SetScentPackName = 0x3B;
        private const byte DEVICE_SET_MASTER_VOLUME = 61;
        private const byte DEVICE_MASTER_VOLUME_REQUEST = 62;
        private const byte DEVICE_MASTER_VOLUME = 63;
        private const byte DEVICE_SET_CHANNEL_VOLUME = 64;
        private const byte DEVICE_CHANNEL_VOLUME_REQUEST = 65;
        private const byte DEVICE_CHANNEL_VOLUME = 66;
        private const byte DEVICE_LED_MODE_REQUEST = 67;
        private const byte DEVICE_LED_MODE = 68;
        private const byte DEVICE_LED_BRIGHTNESS_REQUEST = 69;
        private const byte DEVICE_LED_BRIGHTNESS = 70;
        private const byte DEVICE_SLEEP_TIMEOUT_REQUEST = 71;
        private const byte DEVICE_SLEEP_TIMEOUT = 72;
        private const byte Toggle_SetChannelName = 0x49;
        private const byte BurstCountSet = 0x4A;
        private const byte SMaxTSet = 0x4B;
        private const byte TMaxTSet = 0x4C;
        private const byte FreqSet = 0x4D;

        private const byte UnknownChannel = 0xFF;
        private const byte OdorEntryTerminator = 0x0A;
        public const int ChannelCount = 16;

        private static readonly object InstallGate = new object();
        private static SimulatedIonDevice _current;
        private static SimulatedIonDevice _second;

        private readonly object _gate = new object();
        private readonly List<IonLink> _links = new List<IonLink>();
        private readonly List<byte[]> _receivedFrames = new List<byte[]>();
        private readonly List<(int Channel, int Intensity)> _playedOdors = new List<(int Channel, int Intensity)>();
        private readonly List<string> _savedCsvFiles = new List<string>();
        private int _batteryPercent = 87;
        private byte[] _errorStatus = Array.Empty<byte>();
        private volatile bool _ready = true;
        private int _readyPulse;

        private SimulatedIonDevice(int seed = 0x10C4)
        {
            // A fixed seed: the same unit (name, serial, address) each time it is attached, as a real device keeps
            // its identity between app launches, so a saved device is found again on the next start.
            var random = new System.Random(seed);
            // Six characters, the most the device keeps for its name (DeviceStatus.MAX_DEVICE_NAME_LENGTH).
            string shortId = random.Next(0x10, 0x100).ToString("X2");
            Name = AdvertisedName = "ION-" + shortId;
            SerialNumber = "ION2" + random.Next(10000000, 100000000);
            MacAddress = 0xC47F51000000UL | (uint)random.Next(0, 0x1000000);
            BleDeviceId = "BluetoothLE#BluetoothLEf0:0d:00:00:00:01-" +
                string.Join(":", Enumerable.Range(0, 6).Select(i => ((MacAddress >> (8 * (5 - i))) & 0xFF).ToString("x2")));
            string[] scents = { "Lavender", "Citrus", "Rose", "Vanilla", "Pine", "Ocean", "Coffee", "Cinnamon", "Mint", "Sandalwood", "Jasmine", "Apple", "Smoke", "Rain", "Cedar", "Peach" };
            for (int i = 0; i < ChannelCount; i++)
            {
                Channels[i] = new IonChannel
                {
                    ScentName = scents[i],
                    Red = (byte)(40 + i * 13),
                    Green = (byte)(200 - i * 11),
                    Blue = (byte)(90 + i * 9),
                    BurstCount = 120 + i * 7,
                    SMaxT = 5000,
                    TMaxT = 250,
                    Frequency = 110
                };
            }
        }

        /// <summary>The one simulated device, or null when none is attached.</summary>
        public static SimulatedIonDevice Current
        {
            get
            {
                lock (InstallGate)
                {
                    return _current;
                }
            }
        }

        /// <summary>Attaches a new device with default state (replacing any previous one) and returns it.</summary>
        public static SimulatedIonDevice Install()
        {
            Remove();
            var device = new SimulatedIonDevice();
            lock (InstallGate)
            {
                _current = device;
            }

            return device;
        }

        /// <summary>A second ION in reach (another unit, factory state), or null: it answers BLE scans and connections as the first does.</summary>
        public static SimulatedIonDevice Second
        {
            get
            {
                lock (InstallGate)
                {
                    return _second;
                }
            }
        }

        public static void InstallSecond()
        {
            var device = new SimulatedIonDevice(0x2A17);
            lock (InstallGate)
            {
                _second = device;
            }
        }

        /// <summary>Detaches the devices: their BLE connections and serial port go away.</summary>
        public static void Remove()
        {
            SimulatedIonDevice device, second;
            lock (InstallGate)
            {
                device = _current;
                second = _second;
                _current = null;
                _second = null;
            }

            device?.Detach();
            second?.Detach();
        }

        private void Detach()
        {
            IonLink[] links;
            lock (_gate)
            {
                links = _links.ToArray();
                _links.Clear();
            }

            foreach (IonLink link in links)
            {
                link.Lose();
            }
        }

        /// <summary>False: the device takes no notice of anything (BLE connects and serial handshakes never finish).</summary>
        public volatile bool Responsive = true;
        public int ReadyPulseMs = 80;

        // The name the user gives the device; the BLE advertisement keeps the factory name, so a renamed unit is still found.
        public string Name;
        public string AdvertisedName;
        public string SerialNumber;
        public string HardwareVersion = "2.1";
        public string FirmwareVersion = "3.4.0";
        public ulong MacAddress;
        public string BleDeviceId;
        public readonly IonChannel[] Channels = new IonChannel[ChannelCount];
        public string CartridgeSerial = "QC-2511-0042";
        public string ScentPackName = "Nature Pack";
        public string FillDate = "2025-11-03";
        public string FirstUseDate = "2026-01-20";
        public byte CartridgeScalar = 100;
        public string ScentVersion = "1.2";
        public int Pressure = 1013;
        public byte LedMode;
        public byte LedBrightness = 80;
        public byte SleepTimeoutMinutes = 10;
        public byte MasterVolume = 100;
        public byte State;
        public bool OtaMode;

        public bool Ready => _ready;

        public int BatteryPercent
        {
            get => _batteryPercent;
            set
            {
                _batteryPercent = Math.Clamp(value, 0, 100);
                foreach (IonLink link in Links())
                {
                    link.SendBattery(_batteryPercent);
                }
            }
        }

        /// <summary>Error status bytes (empty = no error; 0x02 = asleep). Sent on change over BLE and in every serial heartbeat.</summary>
        public byte[] ErrorStatus
        {
            get => (byte[])_errorStatus.Clone();
            set
            {
                _errorStatus = value == null ? Array.Empty<byte>() : (byte[])value.Clone();
                foreach (IonLink link in Links())
                {
                    link.SendErrorStatus(_errorStatus);
                }
            }
        }

        public bool IsSerialOpen => Links().Any(l => l is IonSerialLink);
        public bool IsBleConnected => Links().Any(l => l is IonBleLink);

        /// <summary>Every frame the device received, in order (copies).</summary>
        public IReadOnlyList<byte[]> ReceivedFrames
        {
            get
            {
                lock (_gate)
                {
                    return _receivedFrames.Select(f => (byte[])f.Clone()).ToList();
                }
            }
        }

        /// <summary>Every odor played: (channel 0..15, intensity 0..255).</summary>
        public IReadOnlyList<(int Channel, int Intensity)> PlayedOdors
        {
            get
            {
                lock (_gate)
                {
                    return _playedOdors.ToList();
                }
            }
        }

        /// <summary>Every CSV formula stored (DEVICE_SAVE_CSV_FILE payload as text).</summary>
        public IReadOnlyList<string> SavedCsvFiles
        {
            get
            {
                lock (_gate)
                {
                    return _savedCsvFiles.ToList();
                }
            }
        }

        public void ClearRecords()
        {
            lock (_gate)
            {
                _receivedFrames.Clear();
                _playedOdors.Clear();
                _savedCsvFiles.Clear();
            }
        }

        /// <summary>Opens the USB serial side (one at a time); null while it is already open.</summary>
        internal IonSerialLink OpenSerial()
        {
            lock (_gate)
            {
                if (_links.Any(l => l is IonSerialLink))
                {
                    return null;
                }

                var link = new IonSerialLink(this);
                _links.Add(link);
                return link;
            }
        }

        internal IonBleLink ConnectBle(Action<string, byte[]> notify, Action lost)
        {
            var link = new IonBleLink(this, notify, lost);
            lock (_gate)
            {
                _links.Add(link);
            }

            return link;
        }

        internal void Detach(IonLink link)
        {
            lock (_gate)
            {
                _links.Remove(link);
                if (!_links.Any())
                {
                    State = 0;
                }
            }
        }

        internal void HandleFrame(byte[] frame, IonLink link)
        {
            lock (_gate)
            {
                _receivedFrames.Add((byte[])frame.Clone());
            }

            if (!Responsive)
            {
                return;
            }

            byte type = frame[1];
            byte[] data = new byte[frame.Length - 4];
            Array.Copy(frame, 4, data, 0, data.Length);
            int channel = data.Length > 0 ? data[0] : -1;
            IonChannel ch = channel >= 0 && channel < ChannelCount ? Channels[channel] : null;
            string text = Encoding.UTF8.GetString(data).TrimEnd('\0');
            string channelText = data.Length > 1 ? Encoding.UTF8.GetString(data, 1, data.Length - 1).TrimEnd('\0') : string.Empty;

            switch (type)
            {
                case FIRMWARE_VERSION_REQUEST:
                    Reply(link, FirmwareVersionResponse, Encoding.UTF8.GetBytes(FirmwareVersion));
                    break;
                case DEVICE_NAME_REQUEST:
                    Reply(link, DeviceName, Encoding.UTF8.GetBytes(Name));
                    break;
                case DEVICE_SERIAL_NUMBER_REQUEST:
                    Reply(link, DeviceSerialNumber, Encoding.UTF8.GetBytes(SerialNumber));
                    break;
                case DEVICE_VERSION_REQUEST:
                    Reply(link, DEVICE_VERSION_RESPONSE, Encoding.UTF8.GetBytes(HardwareVersion));
                    break;
                case DEVICE_SET_STATE:
                    if (data.Length > 0)
                    {
                        SetState(data[0], link);
                    }
                    break;
                case DEVICE_BATTERY_LEVEL_REQUEST:
                    Reply(link, DEVICE_BATTERY_LEVEL, (byte)(BatteryPercent * 255 / 100));
                    break;
                case DEVICE_STATE_REQUEST:
                    Reply(link, DEVICE_STATE_RESPONSE, State);
                    break;
                case DEVICE_GET_PRESSURE_REQUEST:
                    Reply(link, DEVICE_PRESSURE_RESPONSE, (byte)(Pressure >> 8), (byte)Pressure);
                    break;
                case CARTRIDGE_FIRE_COUNT_REQUEST:
                    if (ch != null)
                    {
                        Reply(link, BurstCount, Prepend((byte)channel, ThreeBytes(ch.BurstCount)));
                    }
                    break;
                case ODORANT_COMMANDS:
                    PlayOdors(data, link);
                    break;
                case CARTRIDGE_S_MAX_T_REQUEST:
                    if (ch != null)
                    {
                        Reply(link, IDENTIFY_MAX_BURST_CNT, Prepend(UnknownChannel, ThreeBytes(ch.SMaxT)));
                    }
                    break;
                case CARTRIDGE_SCENT_NAMES_REQUEST:
                case READ_SCENT_NAME:
                    if (ch != null)
                    {
                        Reply(link, READ_SCENT_NAME, Prepend((byte)channel, Encoding.UTF8.GetBytes(ch.ScentName ?? string.Empty)));
                    }
                    break;
                case CARTRIDGE_FILL_DATE_REQUEST:
                    Reply(link, CartridgeFillDate, Encoding.UTF8.GetBytes(FillDate ?? string.Empty));
                    break;
                case CARTRIDGE_SERIAL_NUMBER_REQUEST:
                    Reply(link, CartridgeSerialNumber, Encoding.UTF8.GetBytes(CartridgeSerial ?? string.Empty));
                    break;
                case CARTRIDGE_SCENT_PACK_NAME_REQUEST:
                    Reply(link, CartridgeScentPackName, Encoding.UTF8.GetBytes(ScentPackName ?? string.Empty));
                    break;
                case CARTRIDGE_FIRST_USE_DATE_REQUEST:
                    Reply(link, CartridgeFirstUseDate, Encoding.UTF8.GetBytes(FirstUseDate ?? string.Empty));
                    break;
                case MFG_CARTRIDGE_SCALAR_REQUEST:
                    Reply(link, MFG_CARTRIDGE_SCALAR_RESPONSE, CartridgeScalar);
                    break;
                case MFG_CARTRIDGE_SCENT_VERSION_REQUEST:
                    Reply(link, MFG_CARTRIDGE_SCENT_VERSION_RESPONSE, Encoding.UTF8.GetBytes(ScentVersion ?? string.Empty));
                    break;
                case NO_COMMAND_1:
                    break;
                case ChannelColor:
                    if (ch != null)
                    {
                        Reply(link, ChannelColor, (byte)channel, ch.Red, ch.Green, ch.Blue);
                    }
                    break;
                case ChannelData:
                    if (ch != null)
                    {
                        Reply(link, CHANNEL_DATA_RESPONSE, Prepend((byte)channel,
                            ThreeBytes(ch.BurstCount).Concat(ThreeBytes(ch.SMaxT)).Concat(ThreeBytes(ch.TMaxT)).Concat(ThreeBytes(ch.Frequency)).ToArray()));
                        Reply(link, READ_SCENT_NAME, Prepend((byte)channel, Encoding.UTF8.GetBytes(ch.ScentName ?? string.Empty)));
                    }
                    break;
                case TMaxT:
                    if (ch != null)
                    {
                        Reply(link, TMAXT_RESPONSE, Prepend((byte)channel, ThreeBytes(ch.TMaxT)));
                    }
                    break;
                case Freq:
                    if (ch != null)
                    {
                        Reply(link, FREQ_RESPONSE, Prepend((byte)channel, ThreeBytes(ch.Frequency)));
                    }
                    break;
                case GetUpdateStatus:
                    Reply(link, UPDATE_STATUS_RESPONSE, OtaMode ? (byte)0 : (byte)1);
                    break;
                case AskOTACommand:
                    OtaMode = data.Length > 0 && data[0] != 0;
                    Stored("OTA mode", OtaMode ? 1 : 0);
                    break;
                case DEVICE_SAVE_CSV_FILE:
                    lock (_gate)
                    {
                        _savedCsvFiles.Add(Encoding.ASCII.GetString(data));
                    }
                    Stored("csv file", Encoding.ASCII.GetString(data));
                    Reply(link, CSV_SAVED_RESPONSE, 1);
                    break;
                case DeviceNameSet:
                    Name = text;
                    Stored("name", Name);
                    break;
                case DeviceSerialNumberSet:
                    SerialNumber = text;
                    Stored("serial number", SerialNumber);
                    break;
                case DEVICE_SET_LED_MODE:
                    if (data.Length > 0)
                    {
                        LedMode = data[0];
                        Stored("led mode", LedMode);
                    }
                    break;
                case DEVICE_SET_LED_BRIGHTNESS:
                    if (data.Length > 0)
                    {
                        LedBrightness = (byte)Math.Clamp((int)data[0], 1, 100);
                        Stored("led brightness", LedBrightness);
                    }
                    break;
                case DEVICE_SET_SLEEP_TIMEOUT:
                    if (data.Length > 0)
                    {
                        SleepTimeoutMinutes = (byte)Math.Min((int)data[0], 60);
                        Stored("sleep timeout", SleepTimeoutMinutes);
                    }
                    break;
                case DeviceVersionSet:
                    HardwareVersion = text;
                    Stored("device version", HardwareVersion);
                    break;
                case CartridgeSerialNumberSet:
                    CartridgeSerial = text;
                    Stored("cartridge serial", CartridgeSerial);
                    break;
                case CartridgeFillDateSet:
                    FillDate = text;
                    Stored("fill date", FillDate);
                    break;
                case CartridgeFirstUseDateSet:
                    FirstUseDate = text;
                    Stored("first use date", FirstUseDate);
                    break;
                case Toggle_SetScentPackName:
                    ScentPackName = text;
                    Stored("scent pack name", ScentPackName);
                    break;
                case DEVICE_SET_MASTER_VOLUME:
                    if (data.Length > 0)
                    {
                        MasterVolume = data[0];
                        Stored("master volume", MasterVolume);
                    }
                    break;
                case DEVICE_MASTER_VOLUME_REQUEST:
                    Reply(link, DEVICE_MASTER_VOLUME, MasterVolume);
                    break;
                case DEVICE_SET_CHANNEL_VOLUME:
                    if (data.Length == ChannelCount)
                    {
                        for (int i = 0; i < ChannelCount; i++)
                        {
                            Channels[i].Muted = data[i] != 0;
                        }
                        Stored("channel muting", string.Concat(data.Select(b => b != 0 ? '1' : '0')));
                    }
                    else if (ch != null && data.Length >= 2)
                    {
                        ch.Volume = data[1];
                        Stored("channel " + channel + " volume", ch.Volume);
                        Reply(link, DEVICE_CHANNEL_VOLUME, (byte)channel, ch.Volume, 1);
                    }
                    break;
                case DEVICE_CHANNEL_VOLUME_REQUEST:
                    if (ch != null)
                    {
                        Reply(link, DEVICE_CHANNEL_VOLUME, (byte)channel, ch.Volume);
                    }
                    else if (data.Length == 0)
                    {
                        Reply(link, DEVICE_CHANNEL_VOLUME, Channels.Select(c => c.Muted ? (byte)1 : (byte)0).ToArray());
                    }
                    break;
                case DEVICE_LED_MODE_REQUEST:
                    Reply(link, DEVICE_LED_MODE, LedMode);
                    break;
                case DEVICE_LED_BRIGHTNESS_REQUEST:
                    Reply(link, DEVICE_LED_BRIGHTNESS, LedBrightness);
                    break;
                case DEVICE_SLEEP_TIMEOUT_REQUEST:
                    Reply(link, DEVICE_SLEEP_TIMEOUT, SleepTimeoutMinutes);
                    break;
                case Toggle_SetChannelName:
                    if (ch != null)
                    {
                        ch.ScentName = channelText;
                        Stored("channel " + channel + " scent name", ch.ScentName);
                    }
                    break;
                case BurstCountSet:
                    if (ch != null && data.Length > 1)
                    {
                        ch.BurstCount = BigEndian(data, 1);
                        Stored("channel " + channel + " burst count", ch.BurstCount);
                    }
                    break;
                case SMaxTSet:
                    if (ch != null && data.Length > 1)
                    {
                        ch.SMaxT = BigEndian(data, 1);
                        Stored("channel " + channel + " sMaxT", ch.SMaxT);
                    }
                    break;
                case TMaxTSet:
                    if (ch != null && data.Length > 1)
                    {
                        ch.TMaxT = BigEndian(data, 1);
                        Stored("channel " + channel + " tMaxT", ch.TMaxT);
                    }
                    break;
                case FreqSet:
                    if (ch != null && data.Length > 1)
                    {
                        ch.Frequency = BigEndian(data, 1);
                        Stored("channel " + channel + " frequency", ch.Frequency);
                    }
                    break;
            }
        }

        /// <summary>DEVICE_SET_STATE: 0x02 puts a serial link into serial mode (heartbeats on), 0x00 leaves it; serial links get a 0x0F acknowledgement.</summary>
        private void SetState(byte state, IonLink link)
        {
            State = state;
            if (link is IonSerialLink serial)
            {
                serial.SerialMode = state == 0x02;
                Reply(link, DEVICE_STATE_RESPONSE, state);
            }
        }

        /// <summary>Entries [channel (0xFF = by name)][intensity][UTF-8 odor name][0x0A]; then a ready pulse (not ready, ready).</summary>
        private void PlayOdors(byte[] data, IonLink link)
        {
            int i = 0;
            while (i + 2 <= data.Length)
            {
                int channel = data[i];
                int intensity = data[i + 1];
                int end = Array.IndexOf(data, OdorEntryTerminator, i + 2);
                if (end < 0)
                {
                    end = data.Length;
                }

                string odor = Encoding.UTF8.GetString(data, i + 2, end - i - 2).Trim();
                i = end + 1;
                if (channel == UnknownChannel)
                {
                    channel = Array.FindIndex(Channels, c => string.Equals(c.ScentName, odor, StringComparison.OrdinalIgnoreCase));
                }

                if (channel < 0 || channel >= ChannelCount)
                {
                    UnityHost.Print("device: no channel holds " + odor);
                    continue;
                }

                if (Channels[channel].Muted)
                {
                    UnityHost.Print("device: channel " + channel + " is muted");
                    continue;
                }

                lock (_gate)
                {
                    _playedOdors.Add((channel, intensity));
                }

                Channels[channel].BurstCount++;
                UnityHost.Print("device: play channel " + channel + " intensity " + intensity);
            }

            int pulse = Interlocked.Increment(ref _readyPulse);
            _ready = false;
            link.SendReady(false);
            Task.Delay(ReadyPulseMs).ContinueWith(_ =>
            {
                if (pulse == Volatile.Read(ref _readyPulse) && link.IsOpen)
                {
                    _ready = true;
                    link.SendReady(true);
                }
            });
        }

        private static void Reply(IonLink link, byte type, params byte[] data)
        {
            int length = Math.Min(data.Length, 255);
            byte[] frame = new byte[4 + length];
            frame[1] = type;
            frame[2] = (byte)length;
            Array.Copy(data, 0, frame, 4, length);
            link.SendFrame(frame);
        }

        private void Stored(string name, object value)
        {
            UnityHost.Print("device: set " + name + " = " + value);
            SaveFlash();
        }

        private static byte[] ThreeBytes(int value)
        {
            return new[] { (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        private static byte[] Prepend(byte first, byte[] rest)
        {
            return new[] { first }.Concat(rest).ToArray();
        }

        private static int BigEndian(byte[] data, int start)
        {
            int value = 0;
            for (int i = start; i < data.Length && i < start + 4; i++)
            {
                value = (value << 8) | data[i];
            }

            return value;
        }

        private IonLink[] Links()
        {
            lock (_gate)
            {
                return _links.ToArray();
            }
        }
    }
}
