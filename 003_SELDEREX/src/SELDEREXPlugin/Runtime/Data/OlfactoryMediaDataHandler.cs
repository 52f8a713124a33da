using System.IO;
using UnityEngine;

namespace SELDEREX.Data
{
    /// <summary>Reads olfactory media data files (.omd): an OMD written as JSON, as the scene export writes it.</summary>
    public static class OlfactoryMediaDataHandler
    {
        public static void LoadOMDFile(string path, ref OMD data)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("OlfactoryMediaDataHandler: no file at " + path);
                return;
            }

            data = JsonUtility.FromJson<OMD>(File.ReadAllText(path));
        }
    }
}
