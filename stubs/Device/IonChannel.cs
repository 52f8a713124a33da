// Stand-in data: one of the simulated ION device's 16 cartridge channels.
namespace Quarira.Stubs.Device
{
    public class IonChannel
    {
        public string ScentName;
        public byte Red;
        public byte Green;
        public byte Blue;
        public int BurstCount;
        public int SMaxT;
        public int TMaxT;
        public int Frequency;
        public byte Volume = 255;
        public bool Muted;
    }
}
