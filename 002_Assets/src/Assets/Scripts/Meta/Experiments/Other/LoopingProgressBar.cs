/*
 * Animates a child RectTransform as a looping loading bar that slides right across its parent,
 * collapses into the parent's right edge, regrows from the left edge, and repeats. Update runs a
 * three-phase state machine and first calls RecomputeDurations, which through TryGetBounds
 * re-reads the parent width, padding and bar size every frame, so the motion follows layout
 * changes. Base position, size and scale are captured only while the bar is at full scale, because
 * ApplyBarTransform overwrites the bar's position and scale. Public methods pause or resume the
 * loop, change speed, jump to a position, or report how far along the bar is.
 */
using System;
using UnityEngine;

public class LoopingProgressBar : MonoBehaviour
{
    public const float DefaultSpeed = 100f;

    [Header("References")]
    [SerializeField] private RectTransform bar;
    [SerializeField] private float padding;
    [SerializeField] private bool uniformScale;

    [Header("Motion")]
    [SerializeField, Min(1f)] private float speed = DefaultSpeed;
    [SerializeField] private bool startAtFullSize = true;
    [SerializeField] private bool useUnscaledTime = true;
    [SerializeField] private bool refreshSizeWhenFull = true;

    [Header("Shrink/Grow")]
    [SerializeField, Range(0.01f, 0.49f)] private float growFraction = 0.15f;
    [SerializeField, Range(0.01f, 0.49f)] private float shrinkFraction = 0.15f;

    private Vector2 baseAnchoredPos;
    private Vector2 baseSize;
    private Vector3 baseScale;
    private bool running;

    /// <summary>
    /// Left edge of the bar in the parent's horizontal space, plus the 0..1 horizontal scale factor
    /// applied to the cached base scale.
    /// </summary>
    private float currentLeftEdge;
    private float currentScale;

    private float startLeftEdge;
    private float endLeftEdge;
    private float endRightEdge;
    private float fullWidth;
    private float pivotX;

    private float moveDuration;
    private float growDuration;
    private float shrinkDuration;

    private Phase phase = Phase.Moving;

    private enum Phase
    {
        Moving,
        Shrinking,
        Growing
    }

    private void Reset()
    {
        AutoAssign();
    }

    private void Awake()
    {
        AutoAssign();
        CacheBase();
        InitializeState();
    }

    private void OnEnable()
    {
        if (bar == null)
        {
            AutoAssign();
        }
        if (currentScale >= 0.999f)
        {
            CacheBase(); // while shrinking or growing the bar's scale and position are not its base
        }
        InitializeState();
        running = true;
    }

    private void OnDisable()
    {
        running = false;
    }

    private void Update()
    {
        if (!running || bar == null) return;
        float dt = useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        if (speed <= 0f || dt <= 0f) return;
        if (!RecomputeDurations()) return;

        // Bounds are recomputed every frame, so a narrower parent can leave the old edge outside
        // the new range; clamping pulls it back in.
        currentLeftEdge = Mathf.Clamp(currentLeftEdge, startLeftEdge, endLeftEdge);

        switch (phase)
        {
            case Phase.Moving:
                currentScale = 1f;
                currentLeftEdge += speed * dt;
                if (currentLeftEdge >= endLeftEdge)
                {
                    currentLeftEdge = endLeftEdge;
                    phase = Phase.Shrinking;
                }
                break;

            case Phase.Shrinking:
                // Scale falls by 1/shrinkDuration per second, so it reaches zero in shrinkDuration
                // seconds.
                currentScale -= dt / shrinkDuration;
                if (currentScale <= 0f)
                {
                    currentScale = 0f;
                    currentLeftEdge = startLeftEdge;
                    phase = Phase.Growing;
                }
                // Pinning the right edge at endRightEdge makes the bar collapse into the right
                // side instead of toward its pivot.
                currentLeftEdge = endRightEdge - fullWidth * currentScale;
                break;

            case Phase.Growing:
                currentScale += dt / growDuration;
                if (currentScale >= 1f)
                {
                    currentScale = 1f;
                    phase = Phase.Moving;
                }
                // The left edge stays pinned at startLeftEdge, so the bar widens rightward from
                // the start.
                currentLeftEdge = startLeftEdge;
                break;
        }

        ApplyBarTransform(currentLeftEdge, currentScale);
    }

    public void StartLoop()
    {
        running = true;
    }

    public void StopLoop()
    {
        running = false;
    }

    public void SetSpeed(float pixelsPerSecond)
    {
        speed = Mathf.Max(1f, pixelsPerSecond);
    }

    public void SetNormalized(float normalized)
    {
        // Also refreshes the bounds; without a bar or a sized parent, nothing changes.
        if (!RecomputeDurations()) return;
        float t = Mathf.Clamp01(normalized);
        currentLeftEdge = Mathf.Lerp(startLeftEdge, endLeftEdge, t);
        currentScale = 1f;
        phase = Phase.Moving;
        ApplyBarTransform(currentLeftEdge, currentScale);
    }

    public bool IsNearEnd(float threshold = 0.9f)
    {
        if (!RecomputeDurations()) return false;
        // InverseLerp returns 0 when the start and end edges are equal, so a bar that fills the
        // parent never counts as near the end.
        float t = Mathf.InverseLerp(startLeftEdge, endLeftEdge, currentLeftEdge);
        return t >= Mathf.Clamp01(threshold);
    }

    private void AutoAssign()
    {
        if (bar == null)
        {
            // The names are tried in order, and the first child found supplies the bar.
            var child = transform.Find("Rectangle 4");
            if (child == null) child = transform.Find("Loading Fill");
            if (child == null) child = transform.Find("Progress Fill");
            if (child != null) bar = child.GetComponent<RectTransform>();
        }
    }

    private void CacheBase()
    {
        if (bar == null) return;
        baseAnchoredPos = bar.anchoredPosition;
        baseSize = bar.rect.size;
        baseScale = bar.localScale;
    }

    private void InitializeState()
    {
        if (!RecomputeDurations()) return;

        currentLeftEdge = Mathf.Clamp(baseAnchoredPos.x, startLeftEdge, endLeftEdge);

        if (startAtFullSize)
        {
            currentScale = 1f;
            phase = (currentLeftEdge >= endLeftEdge) ? Phase.Shrinking : Phase.Moving;
        }
        else
        {
            currentScale = 0f;
            currentLeftEdge = startLeftEdge;
            phase = Phase.Growing;
        }

        ApplyBarTransform(currentLeftEdge, currentScale);
    }

    private void ApplyBarTransform(float leftEdge, float scaleFactor)
    {
        if (bar == null) return;

        float scaledWidth = fullWidth * scaleFactor;
        // anchoredPosition refers to the pivot, so the left edge is shifted by the pivot's share
        // of the scaled width: pivot 0.5, width 200 and left edge 10 give x = 110.
        float anchoredX = leftEdge + (pivotX * scaledWidth);

        bar.anchoredPosition = new Vector2(anchoredX, baseAnchoredPos.y);

        if (uniformScale)
        {
            bar.localScale = new Vector3(baseScale.x * scaleFactor, baseScale.y * scaleFactor, baseScale.z);
        }
        else
        {
            bar.localScale = new Vector3(baseScale.x * scaleFactor, baseScale.y, baseScale.z);
        }
    }

    private bool RecomputeDurations()
    {
        if (!TryGetBounds()) return false;

        // The minimum of 1 keeps moveDuration above zero when the bar is as wide as the space
        // between the paddings.
        float travelDistance = Mathf.Max(1f, endLeftEdge - startLeftEdge);
        moveDuration = travelDistance / Mathf.Max(1f, speed);

        growDuration = Mathf.Max(0.01f, moveDuration * growFraction);
        shrinkDuration = Mathf.Max(0.01f, moveDuration * shrinkFraction);
        return true;
    }

    private bool TryGetBounds()
    {
        if (bar == null) return false;

        var parent = bar.parent as RectTransform;
        if (parent == null) return false;

        float parentW = parent.rect.width;
        if (parentW <= 0f) return false;

        // Sampling only at full scale avoids capturing the shrunken scale as the base, which would
        // make the bar shrink further on each loop.
        if (refreshSizeWhenFull && currentScale >= 0.999f)
        {
            baseSize = bar.rect.size;
            baseScale = bar.localScale;
        }

        pivotX = bar.pivot.x;

        fullWidth = Mathf.Max(1f, baseSize.x * baseScale.x);

        startLeftEdge = padding;
        // Parent width 500, padding 10 and bar width 100 give a travel range of 10 to 390, with
        // the right edge at 490; the Max keeps the end from falling below the start.
        endLeftEdge = Mathf.Max(startLeftEdge, parentW - padding - fullWidth);
        endRightEdge = parentW - padding;
        return true;
    }
}
