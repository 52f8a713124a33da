/*
 * Declares a component whose Start and Update bodies are empty, so it performs no work.
 */
using UnityEngine;

public class ScentLibraryRestoreDefaults : MonoBehaviour
{
    void Start()
    {
        
    }

    void Update()
    {
        
    }
}
