/*
 * Defines a Create-menu asset that holds a list of preset SavedFormula scents.
 */
using System.Collections.Generic;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;

[CreateAssetMenu(menuName = "ScriptableObjects/SELDEREX Scent Library")]
public class SELDEREXScents : ScriptableObject
{
    public List<SavedFormula> presetScents;
}
