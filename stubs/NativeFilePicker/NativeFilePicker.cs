// Stand-in for the Native File Picker plug-in (class NativeFilePicker): permission always granted here; PickFile is answered by PickedPath, set by the host or a test.
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

public static class NativeFilePicker
{
    public enum Permission
    {
        Denied = 0,
        Granted = 1,
        ShouldAsk = 2
    }

    public delegate void FilePickedCallback(string path);

    private static readonly Dictionary<string, string> MimeTypes = new Dictionary<string, string>
    {
        { "txt", "text/plain" },
        { "csv", "text/csv" },
        { "json", "application/json" },
        { "bin", "application/octet-stream" }
    };

    // The path the next PickFile call picks; null cancels it.
    public static string PickedPath { get; set; }

    public static Permission CheckPermission(bool readPermissionOnly = false)
    {
        return Permission.Granted;
    }

    public static string ConvertExtensionToFileType(string extension)
    {
        string key = (extension ?? string.Empty).TrimStart('.').ToLowerInvariant();
        return MimeTypes.TryGetValue(key, out string type) ? type : "application/octet-stream";
    }

    // Picks on the next frame, as when a person picks.
    public static void PickFile(FilePickedCallback callback, params string[] allowedFileTypes)
    {
        string answer = PickedPath;
        UnityHost.Print("file picker -> " + (answer ?? "cancel"));
        if (SynchronizationContext.Current != null)
        {
            SynchronizationContext.Current.Post(_ => callback?.Invoke(answer), null);
        }
        else
        {
            callback?.Invoke(answer);
        }
    }
}

namespace NativeFilePickerNamespace
{
    // The plug-in's own namespace, which the flows import; nothing in it is used.
    internal static class NamespaceMarker
    {
    }
}
