// Stand-in for the C# API of the Windows BLE plug-in BleWinrtDll.dll: a BLE stack that sees the simulated ION device and one other peripheral.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Quarira.Stubs.Device;

/// <summary>
/// Answers every BleApi call in managed code against simulated peripherals rather than the Windows
/// Bluetooth radio: one fixed peripheral plus one for each simulated ION device present, and none
/// while BluetoothEnabled is false. Adverts and discovered services or characteristics carry a due
/// time on a shared Stopwatch, so polls report PROCESSING until that delay has passed. For an ION
/// device, ScanServices opens an IonBleLink whose notifications and loss come back through
/// QueueData and OnLinkLost. An unresponsive device keeps PollService at PROCESSING until the
/// connection is dropped. Data and disconnect callbacks run in order on one background thread, and
/// the rest of the shared state is guarded by Gate.
/// </summary>
public static class BleApi
{
    public enum ScanStatus
    {
        PROCESSING,
        AVAILABLE,
        FINISHED
    }

    public enum ScanMode
    {
        None,
        Active,
        Passive
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DeviceUpdate
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string deviceID;
        public ulong mac;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
        public string name;
        [MarshalAs(UnmanagedType.I1)]
        public bool isConnectable;
        public int rssi;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Service
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string uuid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Characteristic
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string uuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string userDescription;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BLEData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public byte[] buf;
        [MarshalAs(UnmanagedType.I2)]
        public short size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string deviceId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string serviceUuid;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string characteristicUuid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ErrorMessage
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string msg;
    }

    public delegate void DeviceDisconnectCallback(string deviceId);
    public delegate void DeviceConnectedCallback(string deviceId);
    public delegate void DataChangedCallback_Unity(IntPtr data);

    private const string NoDescription = "no description available";
    private const int AdvertiseDelayMs = 60;
    private const int ReadvertiseIntervalMs = 1000;
    private const int DiscoveryDelayMs = 80;
    private const int MaxWritePayload = 244;

    private sealed class Peripheral
    {
        public string Id;
        public string Name;
        public ulong Mac;
        public int Rssi;
        public Dictionary<string, string[]> Services;
        public SimulatedIonDevice Device;
    }

    private sealed class Pending<T>
    {
        public long DueMs;
        public T Item;
    }

    private static readonly object Gate = new object();
    private static readonly object CallbackGate = new object();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly BlockingCollection<Action> Callbacks = new BlockingCollection<Action>();
    private static Thread _callbackThread;

    private static DeviceDisconnectCallback _disconnectCallback;
    private static DeviceConnectedCallback _connectedCallback;
    private static DataChangedCallback_Unity _dataCallback;
    private static string _error = "Ok";
    private static volatile int _callbackGeneration;

    private static bool _scanning;
    private static bool _pairedScan;
    private static readonly List<Pending<Peripheral>> Adverts = new List<Pending<Peripheral>>();

    private static bool _serviceScanActive;
    private static bool _serviceScanHung;
    private static bool _lastServiceScanOk;
    private static readonly Queue<Pending<string>> ServiceQueue = new Queue<Pending<string>>();
    private static readonly Queue<Pending<string>> CharacteristicQueue = new Queue<Pending<string>>();

    private static readonly Dictionary<string, IonBleLink> Links = new Dictionary<string, IonBleLink>(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> OtherConnections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static readonly Peripheral Headphones = new Peripheral
    {
        Id = "BluetoothLE#BluetoothLEf0:0d:00:00:00:01-3c:5a:b4:12:34:56",
        Name = "Headphones",
        Mac = 0x3C5AB4123456UL,
        Rssi = -71,
        Services = new Dictionary<string, string[]>
        {
            { IonGatt.BatteryService, new[] { IonGatt.BatteryLevelCharacteristic } },
            { "{0000110b-0000-1000-8000-00805f9b34fb}", Array.Empty<string>() }
        }
    };

    public static bool IsBLESupported()
    {
        return true;
    }

    /// <summary>The computer's Bluetooth radio: the host's "bluetooth off" command (or a test) turns it off.</summary>
    public static volatile bool BluetoothEnabled = true;

    public static bool IsBluetoothEnabled()
    {
        return BluetoothEnabled;
    }

    public static void RegisterDeviceDisconnectCallback_Unity(DeviceDisconnectCallback callback)
    {
        _disconnectCallback = callback;
        _callbackGeneration++;
    }

    public static void RegisterDeviceConnectedCallback_Unity(DeviceConnectedCallback callback)
    {
        _connectedCallback = callback;
    }

    public static void RegisterDataChangedCallback_Unity(DataChangedCallback_Unity callback)
    {
        _dataCallback = callback;
    }

    /// <summary>Reports every advertising peripheral (the ION device and "Headphones"), again every second, until stopped; none while the radio is off.</summary>
    public static void StartDeviceScan(string[] requiredServices, ScanMode mode)
    {
        // requiredServices and mode are ignored here, so every current peripheral is reported
        // whatever filter is asked for, whereas the plug-in's native call receives both arguments.
        StartScan(paired: false);
    }

    /// <summary>Lists the peripherals paired with this computer once, then finishes.</summary>
    public static void StartPairedDeviceScan()
    {
        StartScan(paired: true);
    }

    public static void StopDeviceScan()
    {
        lock (Gate)
        {
            _scanning = false;
            Adverts.Clear();
        }
    }

    public static ScanStatus PollDevice(ref DeviceUpdate device, bool block)
    {
        while (true)
        {
            lock (Gate)
            {
                if (!_scanning)
                {
                    return ScanStatus.FINISHED;
                }

                Pending<Peripheral> next = Adverts.OrderBy(a => a.DueMs).FirstOrDefault();
                if (next == null)
                {
                    _scanning = false;
                    return ScanStatus.FINISHED;
                }

                if (next.DueMs <= Clock.ElapsedMilliseconds)
                {
                    Adverts.Remove(next);
                    Peripheral p = next.Item;
                    device.deviceID = p.Id;
                    device.mac = p.Mac;
                    device.name = p.Name;
                    device.isConnectable = true;
                    device.rssi = p.Rssi;
                    if (!_pairedScan)
                    {
                        // Whatever advertises now is heard again (a device switched on during the scan too).
                        foreach (Peripheral again in CurrentPeripherals().Where(c => Adverts.All(a => a.Item.Id != c.Id)))
                        {
                            Adverts.Add(new Pending<Peripheral> { DueMs = Clock.ElapsedMilliseconds + ReadvertiseIntervalMs, Item = again });
                        }
                    }

                    return ScanStatus.AVAILABLE;
                }

                if (!block)
                {
                    return ScanStatus.PROCESSING;
                }
            }

            Thread.Sleep(5);
        }
    }

    /// <summary>Connects to the peripheral and discovers its services.</summary>
    public static void ScanServices(string deviceId)
    {
        lock (Gate)
        {
            _error = "Ok";
            ServiceQueue.Clear();
            _serviceScanActive = true;
            _serviceScanHung = false;
            _lastServiceScanOk = false;
            Peripheral p = FindPeripheral(deviceId);
            if (p == null)
            {
                _error = "Device not found: " + deviceId;
                return;
            }

            if (p.Device != null)
            {
                if (!p.Device.Responsive)
                {
                    _serviceScanHung = true;
                    return;
                }

                if (!Links.ContainsKey(p.Id))
                {
                    string id = p.Id;
                    IonBleLink link = p.Device.ConnectBle(
                        (characteristic, data) => QueueData(id, characteristic, data),
                        () => OnLinkLost(id));
                    Links[id] = link;
                }
            }
            else
            {
                OtherConnections.Add(p.Id);
            }

            long due = Clock.ElapsedMilliseconds + DiscoveryDelayMs;
            foreach (string service in p.Services.Keys)
            {
                ServiceQueue.Enqueue(new Pending<string> { DueMs = due, Item = service });
            }

            _lastServiceScanOk = true;
        }
    }

    public static ScanStatus PollService(out Service service, bool block)
    {
        service = default;
        while (true)
        {
            lock (Gate)
            {
                ScanStatus status = PollQueue(ServiceQueue, _serviceScanActive && _serviceScanHung, out string uuid);
                if (status == ScanStatus.AVAILABLE)
                {
                    service.uuid = uuid;
                }

                if (status == ScanStatus.FINISHED)
                {
                    _serviceScanActive = false;
                }

                if (status != ScanStatus.PROCESSING || !block)
                {
                    return status;
                }
            }

            Thread.Sleep(5);
        }
    }

    public static bool WasLastServiceScanSuccessful()
    {
        lock (Gate)
        {
            return _lastServiceScanOk;
        }
    }

    public static void ScanCharacteristics(string deviceId, string serviceId)
    {
        lock (Gate)
        {
            _error = "Ok";
            CharacteristicQueue.Clear();
            Peripheral p = FindPeripheral(deviceId);
            if (p == null || !IsConnected(p.Id))
            {
                _error = "Device not connected: " + deviceId;
                return;
            }

            if (!p.Services.TryGetValue(IonGatt.Normalize(serviceId), out string[] characteristics))
            {
                _error = "Service not found: " + serviceId;
                return;
            }

            long due = Clock.ElapsedMilliseconds + DiscoveryDelayMs / 2;
            foreach (string characteristic in characteristics)
            {
                CharacteristicQueue.Enqueue(new Pending<string> { DueMs = due, Item = characteristic });
            }
        }
    }

    public static ScanStatus PollCharacteristic(out Characteristic characteristic, bool block)
    {
        characteristic = default;
        while (true)
        {
            lock (Gate)
            {
                ScanStatus status = PollQueue(CharacteristicQueue, false, out string uuid);
                if (status == ScanStatus.AVAILABLE)
                {
                    characteristic.uuid = uuid;
                    characteristic.userDescription = NoDescription;
                }

                if (status != ScanStatus.PROCESSING || !block)
                {
                    return status;
                }
            }

            Thread.Sleep(5);
        }
    }

    public static bool SubscribeCharacteristic(string deviceId, string serviceId, string characteristicId)
    {
        IonBleLink link;
        lock (Gate)
        {
            _error = "Ok";
            Peripheral p = FindPeripheral(deviceId);
            if (p == null || !IsConnected(p.Id))
            {
                _error = "Device not connected: " + deviceId;
                return false;
            }

            if (!HasCharacteristic(p, serviceId, characteristicId))
            {
                _error = "Characteristic not found: " + characteristicId;
                return false;
            }

            if (!Links.TryGetValue(p.Id, out link))
            {
                // A connected peripheral without an IonBleLink (the fixed "Headphones" one) gets
                // true here without any subscription being made, so it never sends notifications,
                // unlike a real GATT subscription.
                return true;
            }
        }

        return link.Subscribe(IonGatt.Normalize(characteristicId));
    }

    public static void UnsubscribeAllCharacteristics()
    {
        IonBleLink[] links;
        lock (Gate)
        {
            links = Links.Values.ToArray();
        }

        foreach (IonBleLink link in links)
        {
            link.UnsubscribeAll();
        }
    }

    public static bool SendData(in BLEData data)
    {
        IonBleLink link;
        byte[] payload;
        string characteristic = IonGatt.Normalize(data.characteristicUuid);
        lock (Gate)
        {
            _error = "Ok";
            if (data.buf == null || data.size <= 0 || data.size > data.buf.Length)
            {
                _error = "Invalid data size.";
                return false;
            }

            Peripheral p = FindPeripheral(data.deviceId);
            if (p == null || !IsConnected(p.Id))
            {
                _error = "Device not connected: " + data.deviceId;
                return false;
            }

            if (!HasCharacteristic(p, data.serviceUuid, characteristic) || !Links.TryGetValue(p.Id, out link))
            {
                _error = "Characteristic not writable: " + data.characteristicUuid;
                return false;
            }

            payload = new byte[data.size];
            Array.Copy(data.buf, payload, data.size);
        }

        if (!link.Write(characteristic, payload))
        {
            lock (Gate)
            {
                _error = "Write failed: " + data.characteristicUuid;
            }

            return false;
        }

        return true;
    }

    public static int GetMaxWritePayloadBytes(string deviceId, string serviceId, string characteristicId)
    {
        lock (Gate)
        {
            Peripheral p = FindPeripheral(deviceId);
            // Gives a fixed 244 bytes for any connected device, whatever service or characteristic
            // is named, while on a real BLE link the usable write size depends on the MTU
            // negotiated for that connection; 0 when the device is unknown or not connected.
            return p != null && IsConnected(p.Id) ? MaxWritePayload : 0;
        }
    }

    public static bool GetDeviceName(string deviceId, StringBuilder buffer, int capacity)
    {
        Peripheral p;
        lock (Gate)
        {
            p = FindPeripheral(deviceId);
        }

        if (p == null || buffer == null)
        {
            return false;
        }

        buffer.Clear();
        buffer.Append(p.Name.Length < capacity ? p.Name : p.Name.Substring(0, Math.Max(0, capacity - 1)));
        return true;
    }

    public static void GetError(out ErrorMessage message)
    {
        lock (Gate)
        {
            message = new ErrorMessage { msg = _error };
        }
    }

    /// <summary>Drops the connection; the disconnect callback follows on another thread.</summary>
    public static void Disconnect(string deviceId)
    {
        if (DropConnection(deviceId))
        {
            QueueCallback(() => _disconnectCallback?.Invoke(deviceId));
        }
    }

    /// <summary>Drops the connection without a callback.</summary>
    public static void CleanUpDevice(string deviceId)
    {
        DropConnection(deviceId);
    }

    public static void Quit()
    {
        string[] ids;
        lock (Gate)
        {
            _scanning = false;
            Adverts.Clear();
            ServiceQueue.Clear();
            CharacteristicQueue.Clear();
            _serviceScanActive = false;
            _serviceScanHung = false;
            ids = Links.Keys.Concat(OtherConnections).ToArray();
        }

        foreach (string id in ids)
        {
            DropConnection(id);
        }
    }

    private static void StartScan(bool paired)
    {
        lock (Gate)
        {
            _error = "Ok";
            _scanning = true;
            _pairedScan = paired;
            Adverts.Clear();
            long due = Clock.ElapsedMilliseconds + AdvertiseDelayMs;
            foreach (Peripheral p in CurrentPeripherals())
            {
                Adverts.Add(new Pending<Peripheral> { DueMs = due, Item = p });
                due += AdvertiseDelayMs;
            }
        }
    }

    private static IEnumerable<Peripheral> CurrentPeripherals()
    {
        if (!BluetoothEnabled)
        {
            yield break;
        }

        yield return Headphones;
        foreach (SimulatedIonDevice device in new[] { SimulatedIonDevice.Current, SimulatedIonDevice.Second }.Where(device => device != null))
        {
            yield return new Peripheral
            {
                Id = device.BleDeviceId,
                Name = device.AdvertisedName,
                Mac = device.MacAddress,
                Rssi = -58,
                Device = device,
                Services = new Dictionary<string, string[]>
                {
                    { IonGatt.IonService, new[] { IonGatt.WriteCharacteristic, IonGatt.DataCharacteristic, IonGatt.ReadyCharacteristic, IonGatt.ErrorCharacteristic } },
                    { IonGatt.BatteryService, new[] { IonGatt.BatteryLevelCharacteristic } },
                    { IonGatt.SmpService, new[] { IonGatt.SmpCharacteristic } }
                }
            };
        }
    }

    private static Peripheral FindPeripheral(string deviceId)
    {
        return string.IsNullOrEmpty(deviceId)
            ? null
            : CurrentPeripherals().FirstOrDefault(p => string.Equals(p.Id, deviceId, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsConnected(string deviceId)
    {
        return Links.ContainsKey(deviceId) || OtherConnections.Contains(deviceId);
    }

    private static bool HasCharacteristic(Peripheral p, string serviceId, string characteristicId)
    {
        return p.Services.TryGetValue(IonGatt.Normalize(serviceId), out string[] characteristics)
            && characteristics.Contains(IonGatt.Normalize(characteristicId));
    }

    private static ScanStatus PollQueue(Queue<Pending<string>> queue, bool moreComing, out string item)
    {
        item = null;
        if (queue.Count == 0)
        {
            return moreComing ? ScanStatus.PROCESSING : ScanStatus.FINISHED;
        }

        if (queue.Peek().DueMs > Clock.ElapsedMilliseconds)
        {
            return ScanStatus.PROCESSING;
        }

        item = queue.Dequeue().Item;
        return ScanStatus.AVAILABLE;
    }

    private static bool DropConnection(string deviceId)
    {
        IonBleLink link = null;
        bool dropped;
        lock (Gate)
        {
            if (string.IsNullOrEmpty(deviceId))
            {
                return false;
            }

            if (Links.TryGetValue(deviceId, out link))
            {
                Links.Remove(deviceId);
            }

            dropped = OtherConnections.Remove(deviceId) | link != null;
            _serviceScanHung = false;
        }

        link?.Close();
        return dropped;
    }

    private static void OnLinkLost(string deviceId)
    {
        lock (Gate)
        {
            if (!Links.Remove(deviceId))
            {
                return;
            }
        }

        // Reported to the callback registered when the link was lost, not to one an app registers afterwards.
        int generation = _callbackGeneration;
        QueueCallback(() =>
        {
            if (generation == _callbackGeneration)
            {
                _disconnectCallback?.Invoke(deviceId);
            }
        });
    }

    private static void QueueData(string deviceId, string characteristic, byte[] data)
    {
        string service = characteristic == IonGatt.BatteryLevelCharacteristic ? IonGatt.BatteryService
            : characteristic == IonGatt.SmpCharacteristic ? IonGatt.SmpService
            : IonGatt.IonService;
        QueueCallback(() => DeliverData(deviceId, service, characteristic, data));
    }

    private static void DeliverData(string deviceId, string service, string characteristic, byte[] data)
    {
        DataChangedCallback_Unity callback = _dataCallback;
        if (callback == null || data == null || data.Length == 0)
        {
            return;
        }

        var native = new BLEData
        {
            buf = new byte[512],
            size = (short)Math.Min(data.Length, 512),
            deviceId = deviceId,
            serviceUuid = service,
            characteristicUuid = characteristic
        };
        Array.Copy(data, native.buf, native.size);
        IntPtr ptr = Marshal.AllocHGlobal(Marshal.SizeOf<BLEData>());
        try
        {
            Marshal.StructureToPtr(native, ptr, false);
            callback(ptr);
        }
        finally
        {
            Marshal.DestroyStructure<BLEData>(ptr);
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>Native callbacks arrive in order on one background thread, as the DLL's do on its own threads; one still
    /// queued when the app registers its callbacks again (a new run) is dropped, not handed to the new ones.</summary>
    private static void QueueCallback(Action callback)
    {
        int generation = _callbackGeneration;
        lock (CallbackGate)
        {
            if (_callbackThread == null)
            {
                _callbackThread = new Thread(RunCallbacks) { IsBackground = true, Name = "BleApi callbacks" };
                _callbackThread.Start();
            }
        }

        Callbacks.Add(() =>
        {
            if (generation == _callbackGeneration)
            {
                callback();
            }
        });
    }

    private static void RunCallbacks()
    {
        foreach (Action callback in Callbacks.GetConsumingEnumerable())
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("BleApi callback failed: " + e);
            }
        }
    }
}
