namespace SELDEREX.Data
{
    /// <summary>
    /// A request to play one OdorAsset at an intensity (0..255). OdorantManager collects them and
    /// SELDEREXMessage.CreateMessage(ODORANT_COMMANDS) encodes them, one entry per formula entry of the asset:
    /// [channel][intensity][UTF-8 odor name][0x0A], where channel is the cartridge channel (0..15) whose scent
    /// name the device reported for that odor, or 0xFF when unknown (the device then finds the channel by name),
    /// and intensity = command intensity * formula intensity / 255.
    /// </summary>
    public class OdorantCommand
    {
        public OdorAsset Asset;
        public OdorantAlgorithm Algorithm;
        public byte Intensity;

        public OdorantCommand(OdorAsset asset, OdorantAlgorithm algorithm, byte intensity)
        {
            Asset = asset;
            Algorithm = algorithm;
            Intensity = intensity;
        }
    }
}
