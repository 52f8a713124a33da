/*
 * Resolves a QA target to a live UI object, then layers checks: AssertVisible builds on
 * GetElement, AssertClickable on AssertVisible, and Click on AssertClickable. Each step returns
 * the first failing result unchanged, so a failed click reports the earliest reason. Every step
 * looks the object up again from the resolved hierarchy path rather than holding a reference. The
 * frame-capture helpers share no state with the UI checks; they only fix the capture root under
 * Application.persistentDataPath and test whether a path lies below it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Quarira.QA
{
    /// <summary>
    /// Resolves QA target specs to live UI elements (hierarchy path and screen rectangle), checks that they are visible
    /// or clickable, clicks them through the EventSystem, and owns the temporary frame capture folder.
    /// </summary>
    internal static class UnityQaDriver
    {
        /// <summary>
        /// Folder name under Application.persistentDataPath that GetFrameCaptureRootPath turns into
        /// the capture root.
        /// </summary>
        private const string FrameCaptureFolderName = "QuariraQaFrameCaptures";

        /// <summary>
        /// The reported path is the full hierarchy path even when the spec gave a bare name, so
        /// later lookups use the longer form. The RectTransform cast holds because FindObject only
        /// enumerates RectTransforms. screenRect can still be null when no canvas encloses the
        /// object.
        /// </summary>
        public static UnityQaActionResult GetElement(UnityQaTargetSpec target)
        {
            if (target == null || string.IsNullOrWhiteSpace(target.path))
            {
                return UnityQaActionResult.Fail("No target was given.", null, null);
            }

            GameObject found = FindObject(target.path);
            if (found == null)
            {
                return UnityQaActionResult.Fail($"No UI element '{target.path}' exists.", null, null);
            }

            var element = new UnityQaElement { path = GetPath(found.transform), screenRect = GetScreenRect((RectTransform)found.transform) };
            return UnityQaActionResult.Ok($"Found '{element.path}'.", element, null);
        }

        public static UnityQaActionResult AssertVisible(UnityQaTargetSpec target)
        {
            UnityQaActionResult found = GetElement(target);
            if (!found.success)
            {
                return found;
            }

            // Looks the object up again by its resolved path; GetElement has already shown that a
            // match exists.
            GameObject gameObject = Find(found.element);
            if (!gameObject.activeInHierarchy)
            {
                return UnityQaActionResult.Fail($"'{found.element.path}' is not active.", found.element, null);
            }

            // The walk starts at the object itself, so a CanvasGroup on the target counts as well
            // as one on any ancestor; a disabled group is ignored.
            for (Transform node = gameObject.transform; node != null; node = node.parent)
            {
                CanvasGroup group = node.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && group.alpha <= 0f)
                {
                    return UnityQaActionResult.Fail($"'{found.element.path}' is hidden by the CanvasGroup on '{node.name}'.", found.element, null);
                }
            }

            UnityQaScreenRect rect = found.element.screenRect;
            // Partial overlap passes; only a rectangle wholly off screen fails. On a 1080-wide
            // screen, x = -50 with width 100 passes, because its right edge at 50 is above 0. x =
            // 1080 fails. A null rect, from an object with no usable canvas, also fails here, so
            // later steps can read screenRect without a null check.
            if (rect == null || rect.width <= 0f || rect.height <= 0f
                || rect.x >= Screen.width || rect.y >= Screen.height || rect.x + rect.width <= 0f || rect.y + rect.height <= 0f)
            {
                return UnityQaActionResult.Fail($"'{found.element.path}' is outside the screen.", found.element, null);
            }

            return UnityQaActionResult.Ok($"'{found.element.path}' is visible.", found.element, null);
        }

        public static UnityQaActionResult AssertClickable(UnityQaTargetSpec target, bool strictRaycast)
        {
            UnityQaActionResult visible = AssertVisible(target);
            if (!visible.success)
            {
                return visible;
            }

            GameObject gameObject = Find(visible.element);
            // The receiver is the nearest object, from the target upward, that handles pointer
            // clicks. A Selectable on that receiver must also be interactable.
            GameObject handler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(gameObject);
            Selectable selectable = handler != null ? handler.GetComponent<Selectable>() : null;
            if (handler == null || (selectable != null && !selectable.IsInteractable()))
            {
                return UnityQaActionResult.Fail($"'{visible.element.path}' does not take clicks.", visible.element, null);
            }

            // Unlike the alpha check in AssertVisible, this walk fails when an enabled group is
            // non-interactable or stops raycasts.
            for (Transform node = gameObject.transform; node != null; node = node.parent)
            {
                CanvasGroup group = node.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && (!group.interactable || !group.blocksRaycasts))
                {
                    return UnityQaActionResult.Fail($"'{visible.element.path}' is blocked by the CanvasGroup on '{node.name}'.", visible.element, null);
                }
            }

            if (strictRaycast)
            {
                GameObject hit = RaycastTop(visible.element.screenRect);
                // IsChildOf is true for the handler itself, so a hit on the handler or on any
                // object below it passes. With no EventSystem, RaycastTop returns null and the
                // check fails with "nothing".
                if (hit == null || !hit.transform.IsChildOf(handler.transform))
                {
                    string blocker = hit != null ? GetPath(hit.transform) : "nothing";
                    return UnityQaActionResult.Fail($"A raycast at the centre of '{visible.element.path}' hits {blocker}.", visible.element, null);
                }
            }

            return UnityQaActionResult.Ok($"'{visible.element.path}' is clickable.", visible.element, null);
        }

        public static UnityQaActionResult Click(UnityQaTargetSpec target, bool strictRaycast)
        {
            UnityQaActionResult clickable = AssertClickable(target, strictRaycast);
            if (!clickable.success)
            {
                return clickable;
            }

            GameObject gameObject = Find(clickable.element);
            // The pointer sits at the centre of the rectangle; AssertVisible has already proven
            // the rectangle is non-null.
            var eventData = new PointerEventData(EventSystem.current)
            {
                position = new Vector2(clickable.element.screenRect.centerX, clickable.element.screenRect.centerY),
            };
            // Down, then up, then click, the same order as a real tap. pointerPress is set before
            // the up event, so up handlers can see which object was pressed. The click goes only
            // to the resolved click handler and does not bubble.
            ExecuteEvents.ExecuteHierarchy(gameObject, eventData, ExecuteEvents.pointerDownHandler);
            eventData.pointerPress = ExecuteEvents.GetEventHandler<IPointerClickHandler>(gameObject);
            ExecuteEvents.ExecuteHierarchy(gameObject, eventData, ExecuteEvents.pointerUpHandler);
            ExecuteEvents.Execute(eventData.pointerPress, eventData, ExecuteEvents.pointerClickHandler);
            return UnityQaActionResult.Ok($"Clicked '{clickable.element.path}'.", clickable.element, null);
        }

        public static string GetFrameCaptureRootPath()
        {
            return Path.GetFullPath(Path.Combine(Application.persistentDataPath, FrameCaptureFolderName));
        }

        // Strictly below the root: the root itself and anything reached through ".." are outside.
        public static bool IsPathInsideFrameCaptureRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return false;
            }

            // The trailing separator makes the prefix test match whole folder names. A sibling
            // such as "QuariraQaFrameCapturesOld" fails, even though its text starts with the
            // root's name. Path.GetFullPath resolves ".." before the comparison, and the length
            // test excludes the root itself.
            string root = GetFrameCaptureRootPath().TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.Ordinal);
        }

        private static GameObject Find(UnityQaElement element)
        {
            return FindObject(element.path);
        }

        // The object with that name or hierarchy path; an active match wins over an inactive one.
        private static GameObject FindObject(string nameOrPath)
        {
            GameObject found = null;
            // Passing true includes inactive objects, so a hidden element is still found and then
            // reported as not active.
            foreach (RectTransform candidate in UnityEngine.Object.FindObjectsOfType<RectTransform>(true))
            {
                // Among several matches, the first one enumerated is kept. A later match replaces
                // it only when the kept one is inactive and the later one is active, so an active
                // match is never displaced.
                if ((candidate.name == nameOrPath || GetPath(candidate.transform) == nameOrPath)
                    && (found == null || (!found.activeInHierarchy && candidate.gameObject.activeInHierarchy)))
                {
                    found = candidate.gameObject;
                }
            }

            return found;
        }

        private static string GetPath(Transform transform)
        {
            // Builds the path by prepending each ancestor name, which yields the
            // "Canvas/Panel/Button" form that FindObject compares against.
            string path = transform.name;
            for (Transform parent = transform.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }

            return path;
        }

        // World corners mapped to screen pixels through the root canvas, which covers the screen (an overlay canvas).
        private static UnityQaScreenRect GetScreenRect(RectTransform rectTransform)
        {
            // Passing true lets an inactive element still find its canvas. Its coordinates are
            // measured against the root canvas, not the nearest one.
            Canvas canvas = rectTransform.GetComponentInParent<Canvas>(true);
            RectTransform root = canvas != null ? canvas.rootCanvas.GetComponent<RectTransform>() : null;
            if (root == null)
            {
                return null;
            }

            var corners = new Vector3[4];
            root.GetWorldCorners(corners);
            Vector2 rootMin = corners[0];
            Vector2 rootSize = (Vector2)corners[2] - rootMin;
            // A collapsed root would give a division by zero in the scale below, so it yields no
            // rectangle.
            if (rootSize.x <= 0f || rootSize.y <= 0f)
            {
                return null;
            }

            // Example: a root spanning world (0,0)-(540,960) on a 1080x1920 screen gives a scale
            // of (2,2). An element at world (100,200)-(300,260) then maps to min (200,400) and max
            // (600,520).
            Vector2 scale = new Vector2(Screen.width / rootSize.x, Screen.height / rootSize.y);
            rectTransform.GetWorldCorners(corners);
            Vector2 min = Vector2.Scale((Vector2)corners[0] - rootMin, scale);
            Vector2 max = Vector2.Scale((Vector2)corners[2] - rootMin, scale);
            float width = max.x - min.x;
            float height = max.y - min.y;
            // Continuing the example: width 400, height 120, and centre (400,460). topLeftY = 1920
            // - 520 = 1400, the top edge measured down from the top of the screen.
            return new UnityQaScreenRect
            {
                x = min.x,
                y = min.y,
                topLeftY = Screen.height - max.y,
                width = width,
                height = height,
                centerX = min.x + width * 0.5f,
                centerY = min.y + height * 0.5f,
            };
        }

        private static GameObject RaycastTop(UnityQaScreenRect rect)
        {
            if (EventSystem.current == null)
            {
                return null;
            }

            var eventData = new PointerEventData(EventSystem.current) { position = new Vector2(rect.centerX, rect.centerY) };
            var hits = new List<RaycastResult>();
            EventSystem.current.RaycastAll(eventData, hits);
            // RaycastAll sorts its results, so the first hit is the topmost object under the
            // point.
            return hits.Count > 0 ? hits[0].gameObject : null;
        }
    }
}
