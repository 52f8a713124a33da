/*
 * Turns single-pointer drags into horizontal swipe events. Update sends each frame's input to the
 * touch handler, or to the mouse handler when allowMouseSimulationInEditor is set and no touches
 * exist. BeginTracking records the start position, unscaled time, left-edge flag and UI raycast
 * results. CompleteTracking snapshots that state, clears it and passes it to TryProcessSwipe,
 * which applies blocking rules plus axis, distance and duration/velocity thresholds before raising
 * SwipeDetected. TryProcessSwipe is public for direct feeding, Configure replaces all tuning at
 * runtime, and only Left or Right is ever emitted.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Detects global swipe navigation gestures at the app level.
///
/// Supports several targeted intents:
/// 1. Left-edge back swipe
/// 2. Full-screen left/right swipes for carousel-style navigation
///
/// Scroll/list gestures over dedicated scroll rects can still be controlled via component toggles.
/// </summary>
[DisallowMultipleComponent]
public sealed class MobileSwipeGestureController : MonoBehaviour
{
    /// <summary>
    /// Swipe direction names.
    /// </summary>
    public enum SwipeDirection
    {
        Left = 0,
        Right = 1,
        Up = 2,
        Down = 3
    }

    /// <summary>
    /// Data describing a detected swipe.
    /// </summary>
    public readonly struct SwipeEvent
    {
        public SwipeEvent(
            SwipeDirection direction,
            Vector2 startPosition,
            Vector2 endPosition,
            Vector2 delta,
            float durationSeconds,
            float velocityPixelsPerSecond,
            bool startedOnLeftEdge,
            bool startedOverScrollRect,
            bool startedOverInputField,
            bool startedOverSelectable)
        {
            Direction = direction;
            StartPosition = startPosition;
            EndPosition = endPosition;
            Delta = delta;
            DurationSeconds = durationSeconds;
            VelocityPixelsPerSecond = velocityPixelsPerSecond;
            StartedOnLeftEdge = startedOnLeftEdge;
            StartedOverScrollRect = startedOverScrollRect;
            StartedOverInputField = startedOverInputField;
            StartedOverSelectable = startedOverSelectable;
        }

        public SwipeDirection Direction { get; }
        public Vector2 StartPosition { get; }
        public Vector2 EndPosition { get; }
        public Vector2 Delta { get; }
        /// <summary>
        /// When built by TryProcessSwipe this is the duration floored at 0.001 seconds, so it is
        /// never zero.
        /// </summary>
        public float DurationSeconds { get; }
        /// <summary>
        /// Computed from horizontal distance only, |Delta.x| / DurationSeconds, ignoring vertical
        /// movement.
        /// </summary>
        public float VelocityPixelsPerSecond { get; }
        public bool StartedOnLeftEdge { get; }
        public bool StartedOverScrollRect { get; }
        public bool StartedOverInputField { get; }
        public bool StartedOverSelectable { get; }
    }

    [Header("Gesture Enablement")]
    [SerializeField] private bool gesturesEnabled = true;
    [SerializeField] private bool enableLeftEdgeBackSwipe = true;
    [SerializeField] private bool enableFullScreenHorizontalSwipe = true;
    /// <summary>
    /// Nothing checks for the editor here; the mouse is read on any frame with no touches while
    /// this is set.
    /// </summary>
    [SerializeField] private bool allowMouseSimulationInEditor = true;

    [Header("Thresholds")]
    [SerializeField, Min(1f)] private float minSwipeDistancePixels = 60f;
    /// <summary>
    /// The effective minimum distance is the larger of the pixel value and Screen.width times this
    /// ratio; on a 1080-wide screen max(60, 86.4) = 86.4 px.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float minSwipeDistanceScreenRatio = 0.08f;
    /// <summary>
    /// Only consulted for gestures longer than maxSwipeDurationSeconds; shorter gestures pass
    /// regardless of speed.
    /// </summary>
    [SerializeField, Min(1f)] private float minSwipeVelocityPixelsPerSecond = 220f;
    [SerializeField, Min(0.05f)] private float maxSwipeDurationSeconds = 1.0f;
    /// <summary>
    /// Vertical travel may be at most this fraction of horizontal travel; 200 px horizontal allows
    /// up to 130 px vertical at 0.65.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float maxOffAxisRatio = 0.65f;

    [Header("Edge Swipe")]
    [SerializeField, Min(1f)] private float edgeSwipeWidthPixels = 48f;
    [SerializeField, Range(0f, 1f)] private float edgeSwipeWidthScreenRatio = 0.08f;
    [SerializeField, Min(1f)] private float edgeSwipeMaxWidthPixels = 96f;

    [Header("UI Blocking")]
    [SerializeField] private bool blockWhenStartedOverInputField = true;
    [SerializeField] private bool blockWhenStartedOverSelectable = true;
    [SerializeField] private bool blockFullScreenSwipeWhenStartedOverScrollRect = true;
    /// <summary>
    /// Exempts rightward swipes begun in the left edge zone from the scroll-rect block.
    /// </summary>
    [SerializeField] private bool allowLeftEdgeBackSwipeOverScrollRect = true;

    /// <summary>
    /// Raised synchronously inside TryProcessSwipe; for pointer input, tracking state is already
    /// cleared when handlers run.
    /// </summary>
    public event Action<SwipeEvent> SwipeDetected;

    private EventSystem cachedEventSystem;
    /// <summary>
    /// Cached so a PointerEventData is not allocated per gesture; rebuilt whenever
    /// EventSystem.current changes.
    /// </summary>
    private PointerEventData pointerData;
    private readonly List<RaycastResult> raycastResults = new List<RaycastResult>(8);

    private bool tracking;
    /// <summary>
    /// -1 means no finger; mouse tracking also stores -1, since the mouse path never compares
    /// finger ids.
    /// </summary>
    private int trackedFingerId = -1;
    private Vector2 startPosition;
    private Vector2 lastPosition;
    /// <summary>
    /// Unscaled time keeps duration independent of Time.timeScale, including when the game is
    /// paused.
    /// </summary>
    private float startTime;
    private bool startedOnLeftEdge;
    private bool startedOverScrollRect;
    private bool startedOverInputField;
    private bool startedOverSelectable;

    public void Configure(
        bool enabled,
        bool leftEdgeBackSwipe,
        bool fullScreenHorizontalSwipe,
        bool mouseSimulationInEditor,
        float minDistancePixels,
        float minDistanceScreenRatioValue,
        float minVelocityPixelsPerSecond,
        float maxDurationSeconds,
        float offAxisRatio,
        float edgeWidthPixels,
        float edgeWidthScreenRatioValue,
        float edgeMaxWidthPixels,
        bool blockInputFields,
        bool blockSelectables,
        bool blockFullScreenScrollRects,
        bool allowEdgeSwipeOverScrollRects)
    {
        gesturesEnabled = enabled;
        enableLeftEdgeBackSwipe = leftEdgeBackSwipe;
        enableFullScreenHorizontalSwipe = fullScreenHorizontalSwipe;
        allowMouseSimulationInEditor = mouseSimulationInEditor;

        minSwipeDistancePixels = Mathf.Max(1f, minDistancePixels);
        minSwipeDistanceScreenRatio = Mathf.Clamp01(minDistanceScreenRatioValue);
        minSwipeVelocityPixelsPerSecond = Mathf.Max(1f, minVelocityPixelsPerSecond);
        maxSwipeDurationSeconds = Mathf.Max(0.05f, maxDurationSeconds);
        maxOffAxisRatio = Mathf.Clamp01(offAxisRatio);

        edgeSwipeWidthPixels = Mathf.Max(1f, edgeWidthPixels);
        edgeSwipeWidthScreenRatio = Mathf.Clamp01(edgeWidthScreenRatioValue);
        // Raising the cap to at least the base width keeps ResolveEdgeSwipeWidth from returning
        // less than edgeSwipeWidthPixels.
        edgeSwipeMaxWidthPixels = Mathf.Max(edgeSwipeWidthPixels, edgeMaxWidthPixels);

        blockWhenStartedOverInputField = blockInputFields;
        blockWhenStartedOverSelectable = blockSelectables;
        blockFullScreenSwipeWhenStartedOverScrollRect = blockFullScreenScrollRects;
        allowLeftEdgeBackSwipeOverScrollRect = allowEdgeSwipeOverScrollRects;

        // The parameter named enabled shadows the property, hence base; disabling stops Update and
        // triggers OnDisable, which clears tracking.
        base.enabled = gesturesEnabled;
    }

    public bool TryProcessSwipe(Vector2 delta, float durationSeconds)
    {
        // Start is zero so delta acts as the end point, and all flags are false, so an edge back
        // swipe never matches; with full-screen swipes disabled this always returns false.
        return TryProcessSwipe(Vector2.zero, delta, durationSeconds, false, false, false, false);
    }

    public bool TryProcessSwipe(
        Vector2 start,
        Vector2 end,
        float durationSeconds,
        bool startedOnLeftEdge,
        bool startedOverScrollRect,
        bool startedOverInputField,
        bool startedOverSelectable)
    {
        if (!gesturesEnabled)
        {
            return false;
        }

        if (blockWhenStartedOverInputField && startedOverInputField)
        {
            return false;
        }

        if (blockWhenStartedOverSelectable && startedOverSelectable)
        {
            return false;
        }

        Vector2 swipeDelta = end - start;
        float absX = Mathf.Abs(swipeDelta.x);
        float absY = Mathf.Abs(swipeDelta.y);

        // Rejects vertical-dominant gestures; equal axes then fail the off-axis check unless the
        // ratio is 1 or both are zero.
        if (absX < absY)
        {
            return false;
        }

        if (absY > absX * maxOffAxisRatio)
        {
            return false;
        }

        // Needs an edge start and rightward motion; a leftward move from the edge is treated as a
        // full-screen swipe.
        bool isLeftEdgeBackSwipe = startedOnLeftEdge && swipeDelta.x > 0f;

        // With full-screen swipes disabled, only an enabled left-edge back swipe gets past this
        // point.
        if (!enableFullScreenHorizontalSwipe && !(enableLeftEdgeBackSwipe && isLeftEdgeBackSwipe))
        {
            return false;
        }

        // A scroll-rect start blocks the swipe only when blocking is on, and edge back swipes may
        // still pass if their exemption is set.
        if (startedOverScrollRect &&
            blockFullScreenSwipeWhenStartedOverScrollRect &&
            !(allowLeftEdgeBackSwipeOverScrollRect && isLeftEdgeBackSwipe))
        {
            return false;
        }

        float minDistancePixels = Mathf.Max(
            minSwipeDistancePixels,
            Screen.width * minSwipeDistanceScreenRatio);

        // Because the threshold is at least 1 px, a swipe reaching here has nonzero x, so the
        // direction below is well defined.
        if (absX < minDistancePixels)
        {
            return false;
        }

        // The floor prevents division by zero; a zero duration with absX 100 gives 100000 px/s.
        float safeDuration = Mathf.Max(durationSeconds, 0.001f);
        float velocity = absX / safeDuration;

        // With defaults (1.0 s, 220 px/s): 200 px over 1.5 s is 133 px/s and is rejected, 400 px
        // over 1.5 s passes, and any 0.8 s gesture passes.
        if (safeDuration > maxSwipeDurationSeconds && velocity < minSwipeVelocityPixelsPerSecond)
        {
            return false;
        }

        SwipeDirection direction = swipeDelta.x < 0f ? SwipeDirection.Left : SwipeDirection.Right;

        SwipeDetected?.Invoke(new SwipeEvent(
            direction,
            start,
            end,
            swipeDelta,
            safeDuration,
            velocity,
            startedOnLeftEdge,
            startedOverScrollRect,
            startedOverInputField,
            startedOverSelectable));

        // Returns true once accepted, even when no handler is subscribed.
        return true;
    }

    private void OnDisable()
    {
        ResetTracking();
    }

    private void Update()
    {
        if (!gesturesEnabled)
        {
            ResetTracking();
            return;
        }

        // Touch input takes priority; the mouse is not read on frames with any touch.
        if (Input.touchCount > 0)
        {
            ProcessTouchInput();
            return;
        }

        if (allowMouseSimulationInEditor)
        {
            ProcessMouseInput();
            return;
        }

        // With no touches and no mouse simulation, an unfinished gesture is dropped.
        if (tracking)
        {
            ResetTracking();
        }
    }

    private void ProcessTouchInput()
    {
        // Tracking starts only when touch index 0 has just begun; other fingers beginning do not
        // start a gesture.
        if (!tracking)
        {
            Touch first = Input.GetTouch(0);

            if (first.phase == TouchPhase.Began)
            {
                BeginTracking(first.position, first.fingerId);
            }

            return;
        }

        for (int i = 0; i < Input.touchCount; i++)
        {
            Touch touch = Input.GetTouch(i);

            if (touch.fingerId != trackedFingerId)
            {
                continue;
            }

            if (touch.phase == TouchPhase.Canceled)
            {
                ResetTracking();
                return;
            }

            lastPosition = touch.position;

            if (touch.phase == TouchPhase.Ended)
            {
                CompleteTracking(touch.position);
            }

            return;
        }

        // The tracked finger no longer appears among the touches, so the gesture is abandoned.
        ResetTracking();
    }

    private void ProcessMouseInput()
    {
        // A new press restarts tracking, discarding any gesture already in progress.
        if (Input.GetMouseButtonDown(0))
        {
            BeginTracking(Input.mousePosition, -1);
            return;
        }

        if (!tracking)
        {
            return;
        }

        if (Input.GetMouseButton(0))
        {
            lastPosition = Input.mousePosition;
            return;
        }

        if (Input.GetMouseButtonUp(0))
        {
            CompleteTracking(Input.mousePosition);
            return;
        }

        // Button neither held nor just released, so the release was missed and the gesture is
        // dropped.
        ResetTracking();
    }

    private void BeginTracking(Vector2 screenPosition, int fingerId)
    {
        tracking = true;
        trackedFingerId = fingerId;
        startPosition = screenPosition;
        lastPosition = screenPosition;
        startTime = Time.unscaledTime;
        // Measured from screen x = 0 using the width resolved at the moment of the press.
        startedOnLeftEdge = screenPosition.x <= ResolveEdgeSwipeWidth();

        InspectUiAtStart(screenPosition);
    }

    private void CompleteTracking(Vector2 endPosition)
    {
        if (!tracking)
        {
            return;
        }

        // Values are copied because ResetTracking clears these fields; resetting first ends
        // tracking whatever TryProcessSwipe decides.
        float duration = Time.unscaledTime - startTime;
        Vector2 start = startPosition;
        bool edgeStart = startedOnLeftEdge;
        bool overScroll = startedOverScrollRect;
        bool overInput = startedOverInputField;
        bool overSelectable = startedOverSelectable;

        ResetTracking();

        TryProcessSwipe(start, endPosition, duration, edgeStart, overScroll, overInput, overSelectable);
    }

    private void ResetTracking()
    {
        tracking = false;
        trackedFingerId = -1;
        startPosition = Vector2.zero;
        lastPosition = Vector2.zero;
        startTime = 0f;
        startedOnLeftEdge = false;
        startedOverScrollRect = false;
        startedOverInputField = false;
        startedOverSelectable = false;
    }

    private float ResolveEdgeSwipeWidth()
    {
        float ratioWidth = Screen.width * edgeSwipeWidthScreenRatio;
        // Ratio width is clamped between the pixel width and the cap: at 1440 px wide, 115.2 is
        // capped to 96; at 1080, max(48, 86.4) = 86.4 stays.
        return Mathf.Min(edgeSwipeMaxWidthPixels, Mathf.Max(edgeSwipeWidthPixels, ratioWidth));
    }

    private void InspectUiAtStart(Vector2 screenPosition)
    {
        // Cleared first so a missing EventSystem leaves every flag false.
        startedOverScrollRect = false;
        startedOverInputField = false;
        startedOverSelectable = false;

        EventSystem eventSystem = EventSystem.current;

        if (eventSystem == null)
        {
            return;
        }

        if (cachedEventSystem != eventSystem || pointerData == null)
        {
            cachedEventSystem = eventSystem;
            pointerData = new PointerEventData(eventSystem);
        }

        // Reset clears leftover pointer state before the new position is set for this raycast.
        pointerData.Reset();
        pointerData.position = screenPosition;
        raycastResults.Clear();
        eventSystem.RaycastAll(pointerData, raycastResults);

        for (int i = 0; i < raycastResults.Count; i++)
        {
            GameObject hitObject = raycastResults[i].gameObject;

            if (hitObject == null)
            {
                continue;
            }

            if (!startedOverInputField)
            {
                // GetComponentInParent also checks the hit object itself, so hits on a field's
                // child graphics count.
                startedOverInputField =
                    hitObject.GetComponentInParent<TMP_InputField>() != null ||
                    hitObject.GetComponentInParent<InputField>() != null;
            }

            if (!startedOverSelectable)
            {
                Selectable selectable = hitObject.GetComponentInParent<Selectable>();
                // Input fields are excluded so they only raise the input-field flag, though
                // another hit may still set this one.
                startedOverSelectable = selectable != null &&
                    !(selectable is TMP_InputField) &&
                    !(selectable is InputField);
            }

            if (!startedOverScrollRect)
            {
                startedOverScrollRect = hitObject.GetComponentInParent<ScrollRect>() != null;
            }

            // Stops scanning once all three flags are set, since later hits cannot change them.
            if (startedOverInputField && startedOverSelectable && startedOverScrollRect)
            {
                break;
            }
        }
    }
}
