// Stand-in for iOS Goodies' JsonUtils (DeadMosquito.IosGoodies.Internal): reads a string out of a parsed JSON dictionary.
using System.Collections.Generic;

namespace DeadMosquito.IosGoodies.Internal
{
    public static class JsonUtils
    {
        public static string GetStr(Dictionary<string, object> dic, string key)
        {
            return dic != null && dic.TryGetValue(key, out object value) && value != null ? value.ToString() : null;
        }
    }
}
