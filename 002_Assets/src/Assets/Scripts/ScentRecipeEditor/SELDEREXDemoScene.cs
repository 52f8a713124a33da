/*
 * Defines a Create-menu asset that holds a single OMD scene.
 */
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;

[CreateAssetMenu(menuName = "ScriptableObjects/SELDEREX Demo Scene")]
public class SELDEREXDemoScene : ScriptableObject
{
    public OMD demoOMDScene;
}
