namespace Quarira.QA
{
    /// <summary>
    /// A resolved live UI element: its hierarchy path and where it is on screen.
    /// </summary>
    public sealed class UnityQaElement
    {
        public string path;
        public UnityQaScreenRect screenRect;
    }
}
