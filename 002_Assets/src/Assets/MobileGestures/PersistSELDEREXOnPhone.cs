/*
 * Loads an .omd file from a fixed absolute path into a SELDEREX.Data.OMD instance at Start, then
 * logs its media file extension and the first timed odor's formula name.
 */
using UnityEngine;

public class OMDTest : MonoBehaviour
{
    void Start()
    {
        SELDEREX.Data.OMD data = new();
        string path = "F:\\Videos\\Nature\\";
        string filename = "beach2";

        // Plain concatenation: path "F:\Videos\Nature\" and filename "beach2" give
        // "F:\Videos\Nature\beach2.omd".
        string fullPath = path + filename + ".omd";
        SELDEREX.Data.OlfactoryMediaDataHandler.LoadOMDFile(fullPath, ref data);

        Debug.Log(data.MediaFileExtension);
        Debug.Log(data.TimedOdors[0].formula.name);

    }

    void Update()
    {
        
    }
}
