// Part of the stand-in for UnityEngine.SceneManagement (Unity does not run here): what a loaded scene holds.
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneState
    {
        private static int s_NextHandle;

        internal SceneState(string name, int buildIndex)
        {
            Name = name;
            BuildIndex = buildIndex;
            Handle = Interlocked.Increment(ref s_NextHandle);
        }

        internal string Name { get; }

        internal int BuildIndex { get; }

        internal int Handle { get; }

        internal bool IsLoaded { get; set; } = true;

        internal List<GameObject> Roots { get; } = new List<GameObject>();
    }
}
