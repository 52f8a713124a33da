using System;

namespace Quarira.QA
{
    /// <summary>
    /// An element's rectangle in screen pixels: x/y from the bottom-left corner (Unity's screen space), topLeftY from the top.
    /// </summary>
    [Serializable]
    public sealed class UnityQaScreenRect
    {
        public float x;
        public float y;
        public float topLeftY;
        public float width;
        public float height;
        public float centerX;
        public float centerY;
    }
}
