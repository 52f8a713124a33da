// Stand-in for the ION device's flash: what the app writes to the device (its name, LED mode and brightness, sleep
// timeout, master and channel volumes, channel muting) and the firmware version it runs are kept in a small JSON file,
// so that the device has it again when it is attached the next time (the host keeps it in its data folder).
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Quarira.Stubs.Device
{
    public sealed partial class SimulatedIonDevice
    {
        private string _flashPath;

        /// <summary>Attaches a device that keeps its settings in that file: read now when it exists, written on each change.</summary>
        public static SimulatedIonDevice Install(string flashPath)
        {
            SimulatedIonDevice device = Install();
            device._flashPath = flashPath;
            device.LoadFlash();
            return device;
        }

        private void LoadFlash()
        {
            if (!File.Exists(_flashPath))
            {
                return;
            }

            FlashContent flash = JsonConvert.DeserializeObject<FlashContent>(File.ReadAllText(_flashPath));
            lock (_gate)
            {
                Name = flash.Name ?? Name;
                FirmwareVersion = flash.FirmwareVersion ?? FirmwareVersion;
                LedMode = flash.LedMode;
                LedBrightness = flash.LedBrightness;
                SleepTimeoutMinutes = flash.SleepTimeoutMinutes;
                MasterVolume = flash.MasterVolume;
                for (int i = 0; i < ChannelCount && i < flash.ChannelVolumes.Length && i < flash.ChannelMuted.Length; i++)
                {
                    Channels[i].Volume = (byte)flash.ChannelVolumes[i];
                    Channels[i].Muted = flash.ChannelMuted[i];
                }
            }
        }

        private void SaveFlash()
        {
            if (_flashPath == null)
            {
                return;
            }

            lock (_gate)
            {
                var flash = new FlashContent
                {
                    Name = Name,
                    FirmwareVersion = FirmwareVersion,
                    LedMode = LedMode,
                    LedBrightness = LedBrightness,
                    SleepTimeoutMinutes = SleepTimeoutMinutes,
                    MasterVolume = MasterVolume,
                    ChannelVolumes = Channels.Select(c => (int)c.Volume).ToArray(),
                    ChannelMuted = Channels.Select(c => c.Muted).ToArray(),
                };
                Directory.CreateDirectory(Path.GetDirectoryName(_flashPath));
                File.WriteAllText(_flashPath, JsonConvert.SerializeObject(flash, Formatting.Indented));
            }
        }

        private sealed class FlashContent
        {
            public string Name;
            public string FirmwareVersion;
            public byte LedMode;
            public byte LedBrightness;
            public byte SleepTimeoutMinutes;
            public byte MasterVolume;
            public int[] ChannelVolumes = new int[0];
            public bool[] ChannelMuted = new bool[0];
        }
    }
}
