/*
 * Builds a case-insensitive index over the entries of an OdorCatalogData asset, on first use and
 * again whenever the assigned asset reference changes. Every public lookup and the Entries
 * property call EnsureIndexed first, so the index is ready even if they run before this
 * component's Awake. The Resources fallback is tried at most once per component. After that, a
 * missing asset simply leaves the lists empty and every lookup returns false.
 */
using System;
using System.Collections.Generic;
using SELDEREX.Data;
using UnityEngine;

// The scene's scent catalog: maps a scent name (a cassette channel name or a key the app uses, e.g. "Sweet") to
// its odor, image and colour. The entries come from an OdorCatalogData asset, by default the one in Resources.
// Lookups ignore case and surrounding spaces; with the asset's name alias on, an odor's own name finds it too.
[DisallowMultipleComponent]
public class OdorCatalogDatabase : MonoBehaviour
{
    public const string DefaultCatalogResourceName = "OdorCatalogData";

    [Serializable]
    public class OdorCatalogEntry
    {
        [SerializeField] private string odorKey;
        [SerializeField] private string smellsLike;
        [SerializeField] private string useInGames;
        [SerializeField] private OdorAsset odorAsset;
        [SerializeField] private Sprite imageAsset;
        [SerializeField] private Color uiBaseColor;

        public string OdorKey => odorKey;
        public string SmellsLike => smellsLike;
        public string UseInGames => useInGames;
        public OdorAsset OdorAsset => odorAsset;
        public Sprite ImageAsset => imageAsset;
        public Color UiBaseColor => uiBaseColor;
    }

    [SerializeField] private OdorCatalogData catalogData;

    /// <summary>
    /// The OrdinalIgnoreCase comparer plus trimming of keys and queries means " sweet " finds an
    /// entry keyed "Sweet".
    /// </summary>
    private readonly Dictionary<string, OdorCatalogEntry> entriesByKey = new Dictionary<string, OdorCatalogEntry>(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<OdorCatalogEntry> entries = Array.Empty<OdorCatalogEntry>();
    /// <summary>
    /// The asset the dictionary was last built from. Comparing it with catalogData is how a newly
    /// assigned asset triggers a rebuild.
    /// </summary>
    private OdorCatalogData indexedData;
    /// <summary>
    /// Stops a failed Resources.Load from being retried on every lookup.
    /// </summary>
    private bool resourceLoadAttempted;

    public IReadOnlyList<OdorCatalogEntry> Entries
    {
        get
        {
            EnsureIndexed();
            return entries;
        }
    }

    private void Awake()
    {
        EnsureIndexed();
    }

    public bool TryGetEntry(string key, out OdorCatalogEntry entry)
    {
        EnsureIndexed();
        entry = null;
        // Null, empty or whitespace keys return false without touching the dictionary.
        return !string.IsNullOrWhiteSpace(key) && entriesByKey.TryGetValue(key.Trim(), out entry) && entry != null;
    }

    public bool TryGetOdorAsset(string key, out OdorAsset asset)
    {
        // Returns false when the entry exists but has no odor asset assigned.
        asset = TryGetEntry(key, out OdorCatalogEntry entry) ? entry.OdorAsset : null;
        return asset != null;
    }

    public bool TryGetImageAsset(string key, out Sprite sprite)
    {
        sprite = TryGetEntry(key, out OdorCatalogEntry entry) ? entry.ImageAsset : null;
        return sprite != null;
    }

    private void EnsureIndexed()
    {
        if (catalogData == null && !resourceLoadAttempted)
        {
            resourceLoadAttempted = true;
            catalogData = Resources.Load<OdorCatalogData>(DefaultCatalogResourceName);
        }

        if (catalogData == null)
        {
            return;
        }

        if (indexedData == catalogData)
        {
            return;
        }

        indexedData = catalogData;
        // A null entry list from the asset becomes an empty array, so both loops below stay safe.
        entries = catalogData.Entries ?? Array.Empty<OdorCatalogEntry>();
        entriesByKey.Clear();
        foreach (OdorCatalogEntry entry in entries)
        {
            if (entry == null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(entry.OdorKey))
            {
                // When two entries share a key, the later one wins.
                entriesByKey[entry.OdorKey.Trim()] = entry;
            }
        }

        if (!catalogData.IncludeOdorAssetNameAlias)
        {
            return;
        }

        // Aliases are added only after every real key is in place and never overwrite an existing
        // key. So an odorKey always beats an odor name, and among equal aliases the first entry
        // wins.
        foreach (OdorCatalogEntry entry in entries)
        {
            string alias = entry != null && entry.OdorAsset != null ? entry.OdorAsset.odorName : null;
            if (!string.IsNullOrWhiteSpace(alias) && !entriesByKey.ContainsKey(alias.Trim()))
            {
                entriesByKey[alias.Trim()] = entry;
            }
        }
    }
}
