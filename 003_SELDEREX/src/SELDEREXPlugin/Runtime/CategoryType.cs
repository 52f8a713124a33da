namespace SELDEREX
{
    /// <summary>Category of an OMD scene (names match the category dropdown texts).</summary>
    public enum CategoryType
    {
        Unknown,
        Boost,
        MemoryBoosting,
        StomachSoother,
    }
}
