using System;

namespace SELDEREX.Data
{
    /// <summary>One entry of a formula: a cartridge odor (channel scent name) and its intensity (0..255).</summary>
    [Serializable]
    public struct FormulaData
    {
        public string odor;
        public float intensity;
        public string notes;

        public FormulaData(string odor, int intensity)
        {
            this.odor = odor;
            this.intensity = intensity;
            notes = null;
        }
    }
}
