// Stand-in for the Simple File Browser plug-in's FileBrowserHelpers (SimpleFileBrowser): plain file reads and writes.
using System.IO;

namespace SimpleFileBrowser
{
    public static class FileBrowserHelpers
    {
        public static byte[] ReadBytesFromFile(string path)
        {
            return File.ReadAllBytes(path);
        }

        public static string ReadTextFromFile(string path)
        {
            return File.ReadAllText(path);
        }

        public static void WriteTextToFile(string path, string text)
        {
            File.WriteAllText(path, text);
        }
    }
}
