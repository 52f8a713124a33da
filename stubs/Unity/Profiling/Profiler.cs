// Stand-in for UnityEngine.Profiling's Profiler: memory figures read from the .NET runtime.
using System;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong()
        {
            // Reports the .NET managed heap, not Unity's native allocator totals.
            return GC.GetTotalMemory(false);
        }

        public static long GetTotalReservedMemoryLong()
        {
            return Math.Max(GC.GetGCMemoryInfo().TotalCommittedBytes, GetTotalAllocatedMemoryLong());
        }

        public static long GetTotalUnusedReservedMemoryLong()
        {
            return Math.Max(0, GetTotalReservedMemoryLong() - GetTotalAllocatedMemoryLong());
        }

        public static long GetMonoUsedSizeLong()
        {
            return GC.GetTotalMemory(false);
        }
    }
}
