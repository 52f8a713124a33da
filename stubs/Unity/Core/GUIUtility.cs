// Stand-in for UnityEngine's GUIUtility (Unity does not run here): the clipboard, kept in memory; writes are printed.
namespace UnityEngine
{
    public class GUIUtility
    {
        private static string s_Clipboard = string.Empty;

        public static string systemCopyBuffer
        {
            get => s_Clipboard;
            set
            {
                s_Clipboard = value ?? string.Empty;
                UnityHost.Print("clipboard: " + s_Clipboard);
            }
        }
    }
}
