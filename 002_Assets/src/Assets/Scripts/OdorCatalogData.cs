/*
 * Editor-created asset that holds a serialized list of odor catalog entries and an alias flag,
 * both exposed read-only through properties.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "OdorCatalogData", menuName = "Quarira/Odor Catalog Data")]
public class OdorCatalogData : ScriptableObject
{
    [SerializeField]
    private List<OdorCatalogDatabase.OdorCatalogEntry> entries = new List<OdorCatalogDatabase.OdorCatalogEntry>();

    [SerializeField]
    private bool includeOdorAssetNameAlias = true;

    public IReadOnlyList<OdorCatalogDatabase.OdorCatalogEntry> Entries => entries;
    public bool IncludeOdorAssetNameAlias => includeOdorAssetNameAlias;
}
