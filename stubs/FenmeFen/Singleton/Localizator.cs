// Stand-in for FenmeFen's localizer (FenmeFen.Singleton): no text tables ship here, so a text is its key followed by its arguments.
using System;

namespace FenmeFen.Singleton
{
    public class Localizator
    {
        public string GetLocalizedText(Enum key, string language = null, params object[] args)
        {
            string text = key?.ToString() ?? string.Empty;
            return args == null || args.Length == 0 ? text : text + ": " + string.Join(", ", args);
        }
    }
}
