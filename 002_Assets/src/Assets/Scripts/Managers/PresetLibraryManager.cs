using System.Collections.Generic;
using SELDEREX.Data;
using UnityEngine;

// The built-in content: branded scenes (BrandedScenes asset) and preset scents (SELDEREXScents asset).
public class PresetLibraryManager : Singleton<PresetLibraryManager>
{
    [SerializeField] private BrandedScenes brandedScenes;
    [SerializeField] private SELDEREXScents builtInScents;

    public List<OMD> GetBrandedLibrary()
    {
        return brandedScenes != null ? brandedScenes.brandedScenes : new List<OMD>();
    }

    public List<SavedFormula> GetBuiltInScents()
    {
        return builtInScents != null ? builtInScents.presetScents : new List<SavedFormula>();
    }
}
