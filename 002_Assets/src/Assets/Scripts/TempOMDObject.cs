/*
 * Starts with fresh FormulaData, TimedOdor and OMD instances in Awake. DiscardOMD destroys the
 * whole GameObject, not just this component.
 */
using SELDEREX.Data;
using UnityEngine;

public class TempOMDObject : MonoBehaviour
{
    private FormulaData _formulaData;
    private TimedOdor _timedOdor;
    private OMD OmdMedia;

    private void Awake() {
        InitializeNewOMD();
    }

    private void InitializeNewOMD() {
        _formulaData = new FormulaData();
        _timedOdor = new TimedOdor();
        OmdMedia = new OMD();
    }

    public void SaveOMDToLibrary() {
        
    }

    public void DiscardOMD() {
        Destroy(this.gameObject);
    }
}
