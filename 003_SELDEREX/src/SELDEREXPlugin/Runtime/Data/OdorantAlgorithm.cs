namespace SELDEREX.Data
{
    /// <summary>How the device shapes the bursts of an odorant command.</summary>
    public enum OdorantAlgorithm : byte
    {
        AVERAGE = 0,
        Constant = 1,
        DynamicSSR = 2,
        AbsoluteIntensityFlatSpikyTail = 3,
    }
}
