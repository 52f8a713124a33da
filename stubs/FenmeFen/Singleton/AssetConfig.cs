// Stand-in for FenmeFen's AssetConfig (FenmeFen.Singleton): a singleton config asset with its localizer.
using UnityEngine;

namespace FenmeFen.Singleton
{
    public class AssetConfig<T> : SingletonScriptableObject<T> where T : ScriptableObject
    {
        private Localizator localizator;

        public Localizator Localizator => localizator ??= new Localizator();
    }
}
