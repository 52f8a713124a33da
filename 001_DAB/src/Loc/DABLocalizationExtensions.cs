/*
 * Adds a Localize call to DabLocKey that formats the key's text through the configured
 * localizator.
 */
using FenmeFen.Singleton;

namespace FenmeFen.DAB
{
    public static class DabLocExtensions
    {
        public static string Localize(this DabLocKey key, params object[] args)
        {
            return SingletonScriptableObject<DabConfig>.Instance.Localizator.GetLocalizedText(key, null, args);
        }
    }
}
