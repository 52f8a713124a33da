// Stand-in for MPUIKit's MPImageBasic (MPUIKIT): a uGUI Image that keeps its shape settings (no drawing here).
using UnityEngine;
using UnityEngine.UI;

namespace MPUIKIT
{
    public class MPImageBasic : Image
    {
        public DrawShape Shape { get; set; } = DrawShape.Rectangle;

        public Vector4 RectangleCornerRadius { get; set; }

        public bool CircleFitToRect { get; set; } = true;

        public float FallOffDistance { get; set; } = 0.5f;

        public float StrokeWidth { get; set; }

        public float OutlineWidth { get; set; }

        public Color OutlineColor { get; set; } = Color.black;
    }
}
