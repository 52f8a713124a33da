using System.Collections.Generic;
using UnityEngine;

namespace SELDEREX.Data
{
    /// <summary>A scent: a named mix of cartridge odors (formula entries) that the device can play.</summary>
    public class OdorAsset : ScriptableObject
    {
        public string odorName;
        public uint mixCount;
        public List<FormulaData> formulasData = new List<FormulaData>();
        public string cartridgeName;
    }
}
