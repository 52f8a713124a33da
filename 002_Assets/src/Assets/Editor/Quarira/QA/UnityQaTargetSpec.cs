using System;

namespace Quarira.QA
{
    /// <summary>
    /// What a QA command points at: a live UI object, by its name or by its hierarchy path ("Canvas/Panel/Button").
    /// </summary>
    [Serializable]
    public sealed class UnityQaTargetSpec
    {
        public string path;
    }
}
