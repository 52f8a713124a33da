/*
 * Defines an asset type, creatable from the Unity Create menu, that holds a list of OMD scenes.
 */
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;

[CreateAssetMenu(menuName = "ScriptableObjects/Branded Scenes Library")]
public class BrandedScenes : ScriptableObject
{
    public List<OMD> brandedScenes;
}
