using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Self-contained circular Play glyph: a ring with a right-pointing triangle
/// inside, drawn as a single mesh in the graphic's color.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class AssemblyGuidePlayGlyph : MaskableGraphic
{
    // Inner hole radius as a fraction of the outer button extent.
    [SerializeField, Range(0.4f, 0.95f)]
    private float ringInnerRadius = 0.74f;

    // Vertices on the round outer edge (and quads around the ring).
    [SerializeField, Range(16, 128)]
    private int ringSegments = 64;

    protected override void OnEnable()
    {
        // Added before base.OnEnable so the renderer exists when the graphic enables.
        EnsureCanvasRenderer();
        base.OnEnable();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        EnsureCanvasRenderer();
        vh.Clear();

        Rect rect = rectTransform.rect;
        Vector2 center = rect.center;
        // The shorter side keeps the ring round; a 200×100 rect gives outerR 50 and, at 0.74,
        // innerR 37.
        float outerR = Mathf.Min(rect.width, rect.height) * 0.5f;
        float innerR = outerR * ringInnerRadius;
        Color32 tint = color;
        int segments = ringSegments;

        // Ring: one quad strip between an outer and an inner circle.
        for (int i = 0; i < segments; i++)
        {
            float a = i / (float)segments * Mathf.PI * 2f;
            float b = (i + 1) / (float)segments * Mathf.PI * 2f;
            Vector2 o0 = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * outerR;
            Vector2 o1 = center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * outerR;
            Vector2 i0 = center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * innerR;
            Vector2 i1 = center + new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * innerR;

            int base0 = vh.currentVertCount;
            vh.AddVert(o0, tint, Vector2.zero);
            vh.AddVert(o1, tint, Vector2.zero);
            // Vertices go around the quad so triangles 0-1-2 and 0-2-3 cover it without overlap;
            // no vertex is shared, so 64 segments give 256 vertices.
            vh.AddVert(i1, tint, Vector2.zero);
            vh.AddVert(i0, tint, Vector2.zero);
            vh.AddTriangle(base0, base0 + 1, base0 + 2);
            vh.AddTriangle(base0, base0 + 2, base0 + 3);
        }

        // Filled triangle pointing right.
        float ext = outerR * 0.55f;
        int tri = vh.currentVertCount;
        // With ext at 0.55 of outerR, every point lies within 0.4 × outerR of the center (tip
        // 0.396), so the triangle stays inside the hole for any allowed ringInnerRadius.
        vh.AddVert(center + new Vector2(-ext * 0.35f, ext * 0.62f), tint, Vector2.zero);
        vh.AddVert(center + new Vector2(-ext * 0.35f, -ext * 0.62f), tint, Vector2.zero);
        vh.AddVert(center + new Vector2(ext * 0.72f, 0f), tint, Vector2.zero);
        vh.AddTriangle(tri, tri + 1, tri + 2);
    }

    private void EnsureCanvasRenderer()
    {
        if (GetComponent<CanvasRenderer>() == null)
        {
            gameObject.AddComponent<CanvasRenderer>();
        }
    }
}
