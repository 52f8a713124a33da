/*
 * Defines a Create-menu asset that holds a list of SELDEREXMedia entries, empty on a new asset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(menuName = "ScriptableObjects/SELDEREX Media Library")]
public class MediaLibrary : ScriptableObject
{
    public List<SELDEREXMedia> selderexMedia = new List<SELDEREXMedia>();
}
