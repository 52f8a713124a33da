/*
 * Holds a named list of formula entries with a cartridge name and two float settings. It is
 * serializable so it can be nested inside TimedOdor.
 */
using System;
using System.Collections.Generic;

namespace SELDEREX.Data
{
    /// <summary>A user's saved scent formula.</summary>
    [Serializable]
    public class SavedFormula
    {
        public string name;
        public string cartridgeName;
        public List<FormulaData> formulaDataList = new List<FormulaData>();
        public float SendRateInternal;
        public float BurstCountInternal;
    }
}
