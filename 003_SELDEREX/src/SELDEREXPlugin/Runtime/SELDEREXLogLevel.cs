namespace SELDEREX
{
    /// <summary>Most detailed level SELDEREXLog lets through.</summary>
    public enum SELDEREXLogLevel
    {
        Off = 0,
        Error = 1,
        Warning = 2,
        Info = 3,
        Verbose = 4,
    }
}
