using System;

namespace SELDEREX.Data
{
    /// <summary>A scent placed on a media timeline.</summary>
    [Serializable]
    public class TimedOdor
    {
        public string odorName;
        public SavedFormula formula;
        public float duration;
        public float intensity;
        public float timeStamp;
    }
}
