// Stand-in for the native serial plug-in that SerialManager calls: real ports through System.IO.Ports, plus the simulated device's port SIM0.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Quarira.Stubs.Device;

namespace SELDEREX
{
    public static class SerialNative
    {
        public const string SimulatedPortName = "SIM0";

        private static readonly object Gate = new object();
        private static readonly Dictionary<long, object> Handles = new Dictionary<long, object>();
        private static long _nextHandle = 1;
        private static volatile string _lastError = string.Empty;

        public static bool IsAvailable => true;

        public static string PluginDescription => "SerialNative stand-in (System.IO.Ports and simulated port " + SimulatedPortName + ")";

        public static string GetLastError()
        {
            return _lastError;
        }

        public static IntPtr Open(string port, int baud)
        {
            try
            {
                object opened;
                if (string.Equals(port, SimulatedPortName, StringComparison.OrdinalIgnoreCase))
                {
                    SimulatedIonDevice device = SimulatedIonDevice.Current;
                    if (device == null)
                    {
                        return Fail("Port " + port + " not found.");
                    }

                    opened = device.OpenSerial();
                    if (opened == null)
                    {
                        return Fail("Port " + port + " is already open.");
                    }
                }
                else
                {
                    var serial = new SerialPort(port, baud);
                    serial.Open();
                    opened = serial;
                }

                lock (Gate)
                {
                    long id = _nextHandle++;
                    Handles[id] = opened;
                    _lastError = string.Empty;
                    return new IntPtr(id);
                }
            }
            catch (Exception e)
            {
                return Fail(e.Message);
            }
        }

        public static void Purge(IntPtr handle)
        {
            object port = Find(handle);
            if (port is SerialPort serial && serial.IsOpen)
            {
                serial.DiscardInBuffer();
                serial.DiscardOutBuffer();
            }
            else if (port is IonSerialLink link)
            {
                link.Purge();
            }
        }

        public static void Close(IntPtr handle)
        {
            object port;
            lock (Gate)
            {
                if (!Handles.TryGetValue(handle.ToInt64(), out port))
                {
                    return;
                }

                Handles.Remove(handle.ToInt64());
            }

            if (port is SerialPort serial)
            {
                serial.Dispose();
            }
            else if (port is IonSerialLink link)
            {
                link.Close();
            }
        }

        /// <summary>Blocks up to timeoutMs; returns bytes read, 0 on timeout, below 0 on error.</summary>
        public static int Read(IntPtr handle, byte[] buf, int count, int timeoutMs)
        {
            object port = Find(handle);
            try
            {
                if (port is IonSerialLink link)
                {
                    int read = link.Read(buf, count, timeoutMs);
                    if (read < 0)
                    {
                        _lastError = "Device disconnected.";
                    }

                    return read;
                }

                if (port is SerialPort serial)
                {
                    serial.ReadTimeout = Math.Max(1, timeoutMs);
                    try
                    {
                        return serial.Read(buf, 0, count);
                    }
                    catch (TimeoutException)
                    {
                        return 0;
                    }
                }
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                return -1;
            }

            _lastError = "Invalid handle.";
            return -1;
        }

        public static int Write(IntPtr handle, byte[] buf, int len, int timeoutMs)
        {
            object port = Find(handle);
            try
            {
                if (port is IonSerialLink link)
                {
                    if (!link.Write(buf, len))
                    {
                        _lastError = "Device disconnected.";
                        return -1;
                    }

                    return len;
                }

                if (port is SerialPort serial)
                {
                    serial.WriteTimeout = Math.Max(1, timeoutMs);
                    serial.Write(buf, 0, len);
                    return len;
                }
            }
            catch (Exception e)
            {
                _lastError = e.Message;
                return -1;
            }

            _lastError = "Invalid handle.";
            return -1;
        }

        public static string[] GetPorts()
        {
            return GetPortMetadata().Select(p => p.PortName).ToArray();
        }

        public static SerialPortMetadata[] GetPortMetadata()
        {
            var ports = new List<SerialPortMetadata>();
            string[] realPorts;
            try
            {
                realPorts = SerialPort.GetPortNames();
            }
            catch (Exception)
            {
                realPorts = Array.Empty<string>();
            }

            foreach (string name in realPorts.Distinct())
            {
                ports.Add(new SerialPortMetadata { PortName = name, FriendlyName = name });
            }

            if (SimulatedIonDevice.Current != null)
            {
                ports.Add(new SerialPortMetadata
                {
                    PortName = SimulatedPortName,
                    HardwareId = "USB\\VID_10C4&PID_EA60&REV_0100",
                    InstanceId = "USB\\VID_10C4&PID_EA60\\SIM0",
                    FriendlyName = "Silicon Labs CP210x USB to UART Bridge (" + SimulatedPortName + ")",
                    Service = "silabser",
                    Manufacturer = "Silicon Labs",
                    DriverProvider = "Silicon Laboratories Inc."
                });
            }

            return ports.ToArray();
        }

        private static object Find(IntPtr handle)
        {
            lock (Gate)
            {
                Handles.TryGetValue(handle.ToInt64(), out object port);
                return port;
            }
        }

        private static IntPtr Fail(string message)
        {
            _lastError = message;
            return IntPtr.Zero;
        }
    }
}
