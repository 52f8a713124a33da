// Stand-in for UnityEngine.UI's CanvasScaler (Unity does not run here): computes the canvas scaleFactor from the screen size.
using System;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2
        }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;

        private float m_MatchWidthOrHeight;

        public float matchWidthOrHeight
        {
            get { return m_MatchWidthOrHeight; }
            set { m_MatchWidthOrHeight = Mathf.Clamp01(value); }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Handle();
        }

        protected virtual void Update()
        {
            Handle();
        }

        protected virtual void Handle()
        {
            Canvas canvas = GetComponent<Canvas>();
            // World-space canvases are left alone here; Unity still sets their scale factor from
            // the dynamic pixels per unit.
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace)
            {
                return;
            }
            // ConstantPhysicalSize falls back to the fixed scaleFactor here; Unity works out that
            // mode's scale from the screen's DPI and its physical unit settings.
            canvas.scaleFactor = uiScaleMode == ScaleMode.ScaleWithScreenSize ? ScreenSizeScale() : scaleFactor;
            canvas.referencePixelsPerUnit = referencePixelsPerUnit;
        }

        private float ScreenSizeScale()
        {
            float sx = referenceResolution.x > 0f ? Screen.width / referenceResolution.x : 1f;
            float sy = referenceResolution.y > 0f ? Screen.height / referenceResolution.y : 1f;
            if (sx <= 0f || sy <= 0f)
            {
                return 1f;
            }
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    return Math.Min(sx, sy);
                case ScreenMatchMode.Shrink:
                    return Math.Max(sx, sy);
                default:
                    // Blend width and height matching in log space, so 0.5 is the geometric mean.
                    float log = Mathf.Lerp(Mathf.Log(sx, 2f), Mathf.Log(sy, 2f), m_MatchWidthOrHeight);
                    return Mathf.Pow(2f, log);
            }
        }
    }
}
