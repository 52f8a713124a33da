// Stand-in for the native serial plug-in's port description record (what SerialManager reads per port).
namespace SELDEREX
{
    public class SerialPortMetadata
    {
        public string PortName;
        public string HardwareId;
        public string InstanceId;
        public string FriendlyName;
        public string Service;
        public string Manufacturer;
        public string DriverProvider;
    }
}
