/*
 * Reads and writes whole text files under Application.persistentDataPath. Plain saves and loads
 * use the file name directly under that folder, while the two export methods write into their own
 * subfolders and create them on first use. Every method catches any exception, logs it and returns
 * false instead of throwing, so callers learn of a failure only through the bool result.
 */
using System;
using System.IO;
using UnityEngine;

public static class FileManager
{
    public static bool WriteToFile(string a_FileName, string a_FileContents)
    {
        var fullPath = Path.Combine(Application.persistentDataPath, a_FileName);

        try
        {
            // WriteAllText replaces any existing file with the same name rather than appending to
            // it.
            File.WriteAllText(fullPath, a_FileContents);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to write to {fullPath} with exception {e}");
            return false;
        }
    }
    
    public static bool ExportOMDFile(string a_FileName, string a_FileContents)
    {
        string directoryName = "OMD Exports";
        string directoryPath = Path.Combine(Application.persistentDataPath, directoryName);
        string fullPath = Path.Combine(Application.persistentDataPath, directoryName, a_FileName);

        try
        {
            // Creating the folder first lets an export succeed even when the subfolder does not
            // yet exist.
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.WriteAllText(fullPath, a_FileContents);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to export {fullPath} with exception {e}");
            return false;
        }
    }
    
    public static bool ExportScentFile(string a_FileName, string a_FileContents)
    {
        // Follows the same steps as ExportOMDFile and differs only in the subfolder name.
        string directoryName = "User Scent Exports";
        string directoryPath = Path.Combine(Application.persistentDataPath, directoryName);
        string fullPath = Path.Combine(Application.persistentDataPath, directoryName, a_FileName);

        try
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            File.WriteAllText(fullPath, a_FileContents);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to export {fullPath} with exception {e}");
            return false;
        }
    }

    public static bool LoadFromFile(string a_FileName, out string result)
    {
        var fullPath = Path.Combine(Application.persistentDataPath, a_FileName);

        try
        {
            // A missing file is treated as an ordinary case and logged at normal level. It returns
            // false with an empty string, the same result a read failure gives.
            if (!File.Exists(fullPath))
            {
                Debug.Log($"No save data exists for {a_FileName}, returning load operation");
                result = "";
                return false;
            }
            result = File.ReadAllText(fullPath);
            return true;
        }
        catch (Exception e)
        {
            Debug.LogError($"Failed to read from {fullPath} with exception {e}");
            result = "";
            return false;
        }
    }
}
