/*
 * Runs Play Mode QA operations that need frames to pass: polling waits built on UnityQaDriver
 * probes, and captures of rendered frames to PNG files. Each Start method fills in defaults,
 * clamps its inputs and registers a record under a generated id. It then either finishes at once
 * or starts a coroutine on a hidden host object, and callers poll GetStatus with that id until
 * isDone is true. A frame capture writes one PNG per captured frame into its own folder under the
 * driver's capture root and then writes a JSON manifest; the cleanup methods delete those folders
 * but skip captures still running. All state is held in static fields, so it is shared by every
 * caller and is lost when the scripting domain reloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Quarira.QA
{
    /// <summary>
    /// Derives from MonoBehaviour only so it can host coroutines. Every public entry point is
    /// static and reaches the single host component through EnsureInstance.
    /// </summary>
    internal sealed class UnityQaRuntimeOperationRunner : MonoBehaviour
    {
        /// <summary>
        /// Upper bounds that StartFrameCapture applies after it fills in defaults. A request above
        /// a bound is lowered to it, not rejected.
        /// </summary>
        private const float MaxFrameCaptureDurationSeconds = 10f;
        private const int MaxFrameCaptureFrames = 600;
        private const int MaxFrameCapturePreRollFrames = 30;
        private const int MaxFrameCapturePadding = 256;
        private const int MaxFrameCaptureMegabytes = 256;

        /// <summary>
        /// Maps each operation id to its live record. This class adds entries and never removes
        /// them, so GetStatus and the cleanup methods can still find operations that have finished.
        /// </summary>
        private static readonly Dictionary<string, OperationRecord> Operations = new Dictionary<string, OperationRecord>();
        /// <summary>
        /// Host component that runs the coroutines. It is created lazily by EnsureInstance and
        /// created again if Unity has destroyed it.
        /// </summary>
        private static UnityQaRuntimeOperationRunner instance;
        /// <summary>
        /// Only ever incremented, so ids stay unique within one domain even when two operations
        /// start in the same UTC second.
        /// </summary>
        private static int nextOperationId;

        /// <summary>
        /// Re-runs AssertVisible on the target until it succeeds or the timeout passes. The
        /// finished status holds the last probe's result.
        /// </summary>
        public static UnityQaActionResult StartWaitUntilVisible(
            UnityQaTargetSpec target,
            float timeoutSeconds,
            float pollIntervalSeconds)
        {
            return StartOperation(
                "wait_until_visible",
                timeoutSeconds,
                pollIntervalSeconds,
                () => UnityQaDriver.AssertVisible(target));
        }

        /// <summary>
        /// Same polling as StartWaitUntilVisible, but the probe is AssertClickable with the given
        /// raycast strictness.
        /// </summary>
        public static UnityQaActionResult StartWaitUntilClickable(
            UnityQaTargetSpec target,
            bool strictRaycast,
            float timeoutSeconds,
            float pollIntervalSeconds)
        {
            return StartOperation(
                "wait_until_clickable",
                timeoutSeconds,
                pollIntervalSeconds,
                () => UnityQaDriver.AssertClickable(target, strictRaycast));
        }

        /// <summary>
        /// Once the clickability probe succeeds, the click runs in the same step and its result
        /// replaces the probe's as the outcome. A click that fails after a successful probe
        /// therefore finishes the operation with success false.
        /// </summary>
        public static UnityQaActionResult StartClickWhenReady(
            UnityQaTargetSpec target,
            bool strictRaycast,
            float timeoutSeconds,
            float pollIntervalSeconds)
        {
            return StartOperation(
                "click_when_ready",
                timeoutSeconds,
                pollIntervalSeconds,
                () => UnityQaDriver.AssertClickable(target, strictRaycast),
                _ => UnityQaDriver.Click(target, strictRaycast));
        }

        public static UnityQaActionResult StartClickAndWaitVisible(
            UnityQaTargetSpec clickTarget,
            UnityQaTargetSpec visibleTarget,
            bool strictRaycast,
            float timeoutSeconds,
            float pollIntervalSeconds)
        {
            // The click runs synchronously before any record exists. If it fails, the method
            // returns without registering an operation and without using up an id.
            UnityQaActionResult clickResult = UnityQaDriver.Click(clickTarget, strictRaycast);
            if (!clickResult.success)
            {
                return UnityQaActionResult.Fail("Click step failed.", clickResult.element, clickResult);
            }

            // The click result is placed in status.data. Complete never touches data, so the click
            // result stays visible after the wait ends.
            return StartOperation(
                "click_and_wait_visible",
                timeoutSeconds,
                pollIntervalSeconds,
                () => UnityQaDriver.AssertVisible(visibleTarget),
                initialData: new { clickResult });
        }

        public static UnityQaActionResult StartFrameCapture(
            UnityQaTargetSpec clickTarget,
            UnityQaTargetSpec cropTarget,
            bool strictRaycast,
            float durationSeconds,
            int preRollFrames,
            int maxFrames,
            int cropPadding,
            int maxMegabytes)
        {
            // Capture waits on end-of-frame yields, which only advance while the game is running.
            if (!Application.isPlaying)
            {
                return UnityQaActionResult.Fail(
                    "Frame capture requires Play Mode so Unity can advance rendered frames.",
                    null,
                    null);
            }

            // A zero or negative duration becomes 2 seconds, and the result is kept within 0.05 to
            // 10. For example, 0 gives 2, 30 gives 10 and 0.01 gives 0.05.
            float effectiveDurationSeconds = Mathf.Clamp(
                durationSeconds <= 0f ? 2f : durationSeconds,
                0.05f,
                MaxFrameCaptureDurationSeconds);

            // Zero or negative means the 600-frame cap. For example, 1000 becomes 600 and 50 stays
            // 50.
            int effectiveMaxFrames = Mathf.Clamp(
                maxFrames <= 0 ? MaxFrameCaptureFrames : maxFrames,
                1,
                MaxFrameCaptureFrames);

            // Pre-roll is kept below maxFrames so that at least one frame can follow the click.
            // With maxFrames 1 the upper bound is 0, so the click happens before the first frame;
            // with maxFrames 600 a request of 45 becomes 30.
            int effectivePreRollFrames = Mathf.Clamp(
                preRollFrames,
                0,
                Mathf.Min(MaxFrameCapturePreRollFrames, effectiveMaxFrames - 1));

            int effectiveCropPadding = Mathf.Clamp(
                cropPadding,
                0,
                MaxFrameCapturePadding);

            // Zero or negative means 64 MB, and the result is kept within 1 to 256.
            int effectiveMaxMegabytes = Mathf.Clamp(
                maxMegabytes <= 0 ? 64 : maxMegabytes,
                1,
                MaxFrameCaptureMegabytes);

            UnityQaElement clickElement = null;
            // This only checks clickability, so the request fails early if the target is blocked.
            // The real click happens later, inside the coroutine, after the pre-roll frames.
            if (clickTarget != null)
            {
                UnityQaActionResult clickability = UnityQaDriver.AssertClickable(clickTarget, strictRaycast);
                if (!clickability.success)
                {
                    return UnityQaActionResult.Fail(
                        "Frame capture click target is not currently clickable.",
                        clickability.element,
                        clickability);
                }
                clickElement = clickability.element;
            }

            UnityQaElement cropElement = null;
            // The crop target needs a screen rectangle. Without one the crop area cannot be
            // resolved, so the request fails instead of falling back to the full screen.
            if (cropTarget != null)
            {
                UnityQaActionResult cropResult = UnityQaDriver.GetElement(cropTarget);
                if (!cropResult.success
                    || cropResult.element == null
                    || cropResult.element.screenRect == null)
                {
                    return UnityQaActionResult.Fail(
                        "Frame capture crop target was not found or has no screen rectangle.",
                        cropResult.element,
                        cropResult);
                }
                cropElement = cropResult.element;
            }

            UnityQaScreenRect captureRect = ResolveFrameCaptureRect(cropElement, effectiveCropPadding);
            // A zero-width or zero-height result means the padded element lies entirely off screen
            // once clamped, as ResolveFrameCaptureRect shows.
            if (captureRect == null || captureRect.width < 1f || captureRect.height < 1f)
            {
                return UnityQaActionResult.Fail(
                    "Frame capture area is outside the current Game view.",
                    null,
                    null);
            }

            // The timeout is the clamped duration plus 15 seconds, and the poll interval is 0.1.
            // Both are only reported in the status; the capture loop stops on its own duration,
            // frame and size limits.
            OperationRecord record = CreateRecord(
                "capture_frame_sequence",
                effectiveDurationSeconds + 15f,
                0.1f,
                null);

            // The folder is named after the operation id, and GetFullPath normalises any relative
            // segments before the root containment check.
            string captureRoot = Path.GetFullPath(Path.Combine(
                UnityQaDriver.GetFrameCaptureRootPath(),
                record.status.operationId));
            // On this early return the record is never added to Operations, although its id has
            // already been used.
            if (!UnityQaDriver.IsPathInsideFrameCaptureRoot(captureRoot))
            {
                return UnityQaActionResult.Fail(
                    "Resolved frame capture path is outside the approved temporary capture root.",
                    null,
                    null);
            }
            Directory.CreateDirectory(captureRoot);
            string manifestPath = Path.Combine(captureRoot, "manifest.json");

            // clickSucceeded starts true when no click was requested, so a capture with no click
            // target reports success for that field. Frames and byte totals are filled in later by
            // TryWriteFrame.
            UnityQaFrameCaptureData captureData = new UnityQaFrameCaptureData
            {
                captureId = record.status.operationId,
                folderPath = captureRoot.Replace('\\', '/'),
                manifestPath = manifestPath.Replace('\\', '/'),
                startedAtUtc = DateTime.UtcNow.ToString("o"),
                clickTargetPath = clickElement != null ? clickElement.path : null,
                cropTargetPath = cropElement != null ? cropElement.path : null,
                clickRequested = clickTarget != null,
                clickSucceeded = clickTarget == null,
                cropped = cropElement != null,
                deleted = false,
                screenWidth = Screen.width,
                screenHeight = Screen.height,
                captureRect = captureRect,
                requestedDurationSeconds = effectiveDurationSeconds,
                requestedPreRollFrames = effectivePreRollFrames,
                maxFrames = effectiveMaxFrames,
                maxMegabytes = effectiveMaxMegabytes
            };
            // The summary and message are in place before the record is registered and the
            // coroutine starts, so the first poll already sees capture details.
            record.frameCapture = captureData;
            record.status.data = BuildFrameCaptureSummary(captureData);
            record.status.message = "Frame capture is waiting for rendered frames.";
            Operations[record.status.operationId] = record;

            // The megabyte limit is turned into a long byte count. For example, 64 becomes
            // 67,108,864 bytes.
            EnsureInstance().StartCoroutine(RunFrameCapture(
                record,
                captureData,
                clickTarget,
                strictRaycast,
                effectiveDurationSeconds,
                effectivePreRollFrames,
                effectiveMaxFrames,
                effectiveMaxMegabytes * 1024L * 1024L));

            // Returns as soon as the coroutine is scheduled; no frame has been captured yet.
            return UnityQaActionResult.Ok(
                $"Started frame capture '{record.status.operationId}'. Poll operation_status until isDone is true.",
                clickElement,
                record.status);
        }

        /// <summary>
        /// Deletes the folder of one finished capture. The checks run in this order: id known,
        /// operation finished, operation is a capture, folder still present.
        /// </summary>
        public static UnityQaActionResult CleanupFrameCapture(string operationId)
        {
            if (string.IsNullOrWhiteSpace(operationId)
                || !Operations.TryGetValue(operationId, out OperationRecord record))
            {
                return UnityQaActionResult.Fail(
                    $"Frame capture operation '{operationId}' was not found. Use cleanup_all_frame_captures after a domain reload.",
                    null,
                    null);
            }

            // A running capture is still writing into its folder, so deleting it is refused.
            if (!record.status.isDone)
            {
                return UnityQaActionResult.Fail(
                    $"Frame capture '{operationId}' is still running and cannot be deleted.",
                    null,
                    null);
            }

            UnityQaFrameCaptureData captureData = record.frameCapture;
            if (captureData == null)
            {
                return UnityQaActionResult.Fail(
                    $"Operation '{operationId}' is not a frame capture.",
                    null,
                    null);
            }

            // A capture that was already marked deleted, or whose folder is gone, counts as
            // success and is marked deleted.
            if (captureData.deleted || !Directory.Exists(captureData.folderPath))
            {
                captureData.deleted = true;
                record.status.data = BuildFrameCaptureSummary(captureData);
                return UnityQaActionResult.Ok(
                    $"Frame capture '{operationId}' is already removed.",
                    null,
                    record.status.data);
            }

            // The size is measured before deletion so the result can report how many bytes were
            // freed. DeleteCaptureDirectory throws for a path outside the capture root, and that
            // exception is not caught here.
            long bytes = GetDirectoryBytes(captureData.folderPath);
            DeleteCaptureDirectory(captureData.folderPath);
            captureData.deleted = true;
            record.status.data = BuildFrameCaptureSummary(captureData);

            return UnityQaActionResult.Ok(
                $"Deleted frame capture '{operationId}'.",
                null,
                new { operationId, deletedBytes = bytes, folderPath = captureData.folderPath });
        }

        /// <summary>
        /// Deletes every subfolder of the capture root except folders of captures still running,
        /// including folders that have no record in Operations.
        /// </summary>
        public static UnityQaActionResult CleanupAllFrameCaptures()
        {
            string root = UnityQaDriver.GetFrameCaptureRootPath();
            if (!Directory.Exists(root))
            {
                return UnityQaActionResult.Ok(
                    "No temporary frame captures exist.",
                    null,
                    new
                    {
                        deletedFolders = 0,
                        deletedBytes = 0L,
                        folderPath = root.Replace('\\', '/')
                    });
            }

            // Full paths of captures that are still running, compared case-insensitively so that
            // they match the full paths of the listed directories.
            HashSet<string> protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (OperationRecord record in Operations.Values)
            {
                if (record.status.isDone || record.frameCapture == null)
                {
                    continue;
                }
                protectedPaths.Add(Path.GetFullPath(record.frameCapture.folderPath));
            }

            int deletedFolders = 0;
            long deletedBytes = 0;
            // Each subfolder is sized, then deleted. A folder left over from before a domain
            // reload has no record, so it is never protected.
            foreach (string directory in Directory.GetDirectories(root))
            {
                string fullDirectory = Path.GetFullPath(directory);
                if (protectedPaths.Contains(fullDirectory))
                {
                    continue;
                }
                deletedBytes += GetDirectoryBytes(fullDirectory);
                DeleteCaptureDirectory(fullDirectory);
                deletedFolders++;
            }

            // Every finished capture record is marked deleted, because its folder was not
            // protected in the loop above.
            foreach (OperationRecord record in Operations.Values)
            {
                if (record.status.isDone && record.frameCapture != null)
                {
                    record.frameCapture.deleted = true;
                    record.status.data = BuildFrameCaptureSummary(record.frameCapture);
                }
            }

            // The root itself is removed only when nothing at all is left in it. The non-recursive
            // delete cannot remove remaining content.
            if (Directory.Exists(root)
                && Directory.GetFileSystemEntries(root).Length == 0)
            {
                Directory.Delete(root, false);
            }

            return UnityQaActionResult.Ok(
                $"Deleted {deletedFolders} completed frame capture folder(s).",
                null,
                new
                {
                    deletedFolders,
                    deletedBytes,
                    folderPath = root.Replace('\\', '/'),
                    protectedFolders = protectedPaths.Count
                });
        }

        /// <summary>
        /// Coroutine that captures frames until the duration after the click has passed or a frame,
        /// size, click or write failure occurs. It then writes the manifest and completes the
        /// record.
        /// </summary>
        private static IEnumerator RunFrameCapture(
            OperationRecord record,
            UnityQaFrameCaptureData captureData,
            UnityQaTargetSpec clickTarget,
            bool strictRaycast,
            float durationSeconds,
            int preRollFrames,
            int maxFrames,
            long maxBytes)
        {
            // One WaitForEndOfFrame instance is reused for every yield.
            WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
            // The rect was already snapped to whole pixels by ResolveFrameCaptureRect, so rounding
            // here only converts to int. The y value is measured from the bottom of the screen, as
            // ReadPixels expects.
            int captureX = Mathf.RoundToInt(captureData.captureRect.x);
            int captureY = Mathf.RoundToInt(captureData.captureRect.y);
            int captureWidth = Mathf.RoundToInt(captureData.captureRect.width);
            int captureHeight = Mathf.RoundToInt(captureData.captureRect.height);
            // A single RGB24 texture without mipmaps is reused for every frame, so its size must
            // match the capture rect.
            Texture2D texture = new Texture2D(
                captureWidth,
                captureHeight,
                TextureFormat.RGB24,
                false,
                false);

            // postClickStartedAt is -1 until the click happens. When there is no click, the
            // duration counts from the start of the sequence.
            float sequenceStartedAt = Time.realtimeSinceStartup;
            float postClickStartedAt = clickTarget == null
                ? sequenceStartedAt
                : -1f;
            bool clickCompleted = clickTarget == null;
            bool operationFailed = false;
            string completionReason = "duration_complete";
            string failureMessage = null;

            // With no pre-roll, the click happens before the first frame is captured. A failed
            // click skips the loop entirely, leaving zero frames.
            if (!clickCompleted && preRollFrames == 0)
            {
                UnityQaActionResult clickResult = UnityQaDriver.Click(clickTarget, strictRaycast);
                captureData.clickSucceeded = clickResult.success;
                captureData.clickMessage = clickResult.message;
                if (!clickResult.success)
                {
                    operationFailed = true;
                    completionReason = "click_failed";
                    failureMessage = clickResult.message;
                }
                else
                {
                    clickCompleted = true;
                    postClickStartedAt = Time.realtimeSinceStartup;
                }
            }

            // Each pass checks the stop condition, waits for the end of the frame, captures one
            // frame, and may perform the click.
            while (!operationFailed && captureData.capturedFrames < maxFrames)
            {
                // Stops only after the click, once the duration has passed since it, and only if
                // at least one frame was captured after the click. With pre-roll 3, frames 0 to 2
                // come before the click and frame 3 is the earliest one that allows a stop.
                if (clickCompleted
                    && Time.realtimeSinceStartup - postClickStartedAt >= durationSeconds
                    && captureData.capturedFrames > preRollFrames)
                {
                    completionReason = "duration_complete";
                    break;
                }

                // Reading the screen after rendering has finished means each PNG shows the
                // completed frame.
                yield return endOfFrame;

                if (!TryWriteFrame(
                    texture,
                    captureX,
                    captureY,
                    captureWidth,
                    captureHeight,
                    captureData,
                    sequenceStartedAt,
                    maxBytes,
                    out string frameError,
                    out bool sizeLimitReached))
                {
                    // Hitting the size limit ends the capture normally, and the frame that would
                    // have exceeded it is not written. Any other write error fails the operation.
                    if (sizeLimitReached)
                    {
                        completionReason = "size_limit_reached";
                        break;
                    }

                    operationFailed = true;
                    completionReason = "capture_failed";
                    failureMessage = frameError;
                    break;
                }

                record.status.message = $"Captured {captureData.capturedFrames} frame(s), {captureData.totalBytes / 1048576f:0.##} MB.";
                record.status.data = BuildFrameCaptureSummary(captureData);
                UpdateElapsed(record);

                // The click fires right after the last pre-roll frame has been saved. Its time
                // resets the duration clock.
                if (!clickCompleted && captureData.capturedFrames >= preRollFrames)
                {
                    UnityQaActionResult clickResult = UnityQaDriver.Click(clickTarget, strictRaycast);
                    captureData.clickSucceeded = clickResult.success;
                    captureData.clickMessage = clickResult.message;
                    if (!clickResult.success)
                    {
                        operationFailed = true;
                        completionReason = "click_failed";
                        failureMessage = clickResult.message;
                        break;
                    }

                    clickCompleted = true;
                    postClickStartedAt = Time.realtimeSinceStartup;
                }
            }

            // Reaching maxFrames replaces the default duration reason. It is not applied when the
            // loop ended because of a failure.
            if (!operationFailed && captureData.capturedFrames >= maxFrames)
            {
                completionReason = "frame_limit_reached";
            }

            // The texture is destroyed once the capture has finished.
            UnityEngine.Object.Destroy(texture);
            captureData.completionReason = completionReason;
            captureData.completedAtUtc = DateTime.UtcNow.ToString("o");
            // The floor of 1 ms prevents division by zero. For example, 120 frames over 2.5
            // seconds gives 48 frames per second.
            float sequenceDuration = Mathf.Max(
                0.001f,
                Time.realtimeSinceStartup - sequenceStartedAt);
            captureData.measuredFramesPerSecond = (float)Math.Round(
                captureData.capturedFrames / sequenceDuration,
                2);

            // A manifest write error turns even a successful capture into a failure with the
            // reason manifest_failed.
            string manifestError = WriteFrameCaptureManifest(captureData);
            if (!string.IsNullOrEmpty(manifestError))
            {
                operationFailed = true;
                failureMessage = manifestError;
                captureData.completionReason = "manifest_failed";
            }

            UnityQaActionResult result = operationFailed
                ? UnityQaActionResult.Fail(
                    $"Frame capture '{captureData.captureId}' failed: {failureMessage}",
                    null,
                    BuildFrameCaptureSummary(captureData))
                : UnityQaActionResult.Ok(
                    $"Captured {captureData.capturedFrames} frame(s) for '{captureData.captureId}' ({captureData.completionReason}).",
                    null,
                    BuildFrameCaptureSummary(captureData));

            record.status.data = BuildFrameCaptureSummary(captureData);
            Complete(record, result);
        }

        /// <summary>
        /// Copies the scalar fields callers poll. The per-frame list, the capture rect and the
        /// requested limits are left out. Returns null when given null.
        /// </summary>
        private static UnityQaFrameCaptureSummary BuildFrameCaptureSummary(
            UnityQaFrameCaptureData captureData)
        {
            if (captureData == null)
            {
                return null;
            }

            return new UnityQaFrameCaptureSummary
            {
                captureId = captureData.captureId,
                folderPath = captureData.folderPath,
                manifestPath = captureData.manifestPath,
                completionReason = captureData.completionReason,
                clickRequested = captureData.clickRequested,
                clickSucceeded = captureData.clickSucceeded,
                clickMessage = captureData.clickMessage,
                cropped = captureData.cropped,
                deleted = captureData.deleted,
                capturedFrames = captureData.capturedFrames,
                totalBytes = captureData.totalBytes,
                measuredFramesPerSecond = captureData.measuredFramesPerSecond
            };
        }

        /// <summary>
        /// Captures one frame and saves it as a PNG. Counters change only after the file is
        /// written, so a failure leaves capturedFrames and totalBytes as they were. Exceptions are
        /// returned as the error message.
        /// </summary>
        private static bool TryWriteFrame(
            Texture2D texture,
            int x,
            int y,
            int width,
            int height,
            UnityQaFrameCaptureData captureData,
            float sequenceStartedAt,
            long maxBytes,
            out string error,
            out bool sizeLimitReached)
        {
            error = null;
            sizeLimitReached = false;

            try
            {
                // Copies the region from the current render target into the texture at offset 0,0.
                // Apply then updates the texture before it is encoded.
                texture.ReadPixels(new Rect(x, y, width, height), 0, 0, false);
                texture.Apply(false, false);
                byte[] pngBytes = texture.EncodeToPNG();
                if (pngBytes == null || pngBytes.Length <= 0)
                {
                    error = "Unity returned no PNG bytes for the rendered frame.";
                    return false;
                }

                // The limit is checked against the encoded size before writing. For example, 63.9
                // MB already written plus a 0.2 MB frame exceeds 64 MB, so the capture stops with
                // sizeLimitReached.
                if (captureData.totalBytes + pngBytes.Length > maxBytes)
                {
                    sizeLimitReached = true;
                    return false;
                }

                int sequence = captureData.capturedFrames;
                int elapsedMilliseconds = Mathf.Max(
                    0,
                    Mathf.RoundToInt((Time.realtimeSinceStartup - sequenceStartedAt) * 1000f));
                // Invariant culture fixes the digits. Sequence 7 at Unity frame 1234 after 250 ms
                // gives "frame-0007-unity-001234-t000250ms.png". Larger values use more digits
                // than the padding.
                string fileName = string.Format(
                    CultureInfo.InvariantCulture,
                    "frame-{0:0000}-unity-{1:000000}-t{2:000000}ms.png",
                    sequence,
                    Time.frameCount,
                    elapsedMilliseconds);
                File.WriteAllBytes(Path.Combine(captureData.folderPath, fileName), pngBytes);
                captureData.frames.Add(new UnityQaFrameCaptureFrame
                {
                    sequence = sequence,
                    unityFrame = Time.frameCount,
                    elapsedMilliseconds = elapsedMilliseconds,
                    fileName = fileName,
                    byteCount = pngBytes.Length
                });
                captureData.capturedFrames++;
                captureData.totalBytes += pngBytes.Length;
                return true;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Without a crop element the whole screen is used. Otherwise the element rect is widened
        /// to whole pixels, padded and clamped to the screen, with y measured from the bottom of
        /// the screen.
        /// </summary>
        private static UnityQaScreenRect ResolveFrameCaptureRect(
            UnityQaElement cropElement,
            int padding)
        {
            if (cropElement == null || cropElement.screenRect == null)
            {
                return new UnityQaScreenRect
                {
                    x = 0f,
                    y = 0f,
                    topLeftY = 0f,
                    width = Screen.width,
                    height = Screen.height,
                    centerX = Screen.width * 0.5f,
                    centerY = Screen.height * 0.5f
                };
            }

            UnityQaScreenRect source = cropElement.screenRect;
            // Floor on the low edges and ceiling on the high edges make the rect grow outward. On
            // a 1920x1080 screen, with x 100.4, y 200.6, width 50, height 30 and padding 8, this
            // gives left 92, bottom 192, right 159 and top 239.
            int left = Mathf.Clamp(
                Mathf.FloorToInt(source.x) - padding,
                0,
                Screen.width);
            int bottom = Mathf.Clamp(
                Mathf.FloorToInt(source.y) - padding,
                0,
                Screen.height);
            int right = Mathf.Clamp(
                Mathf.CeilToInt(source.x + source.width) + padding,
                0,
                Screen.width);
            int top = Mathf.Clamp(
                Mathf.CeilToInt(source.y + source.height) + padding,
                0,
                Screen.height);

            // Continuing the example, width is 67 and height is 47. A rect fully clamped to one
            // screen edge yields 0, which the caller rejects.
            int width = Mathf.Max(0, right - left);
            int height = Mathf.Max(0, top - bottom);
            return new UnityQaScreenRect
            {
                x = left,
                y = bottom,
                topLeftY = Screen.height - top,
                width = width,
                height = height,
                centerX = left + width * 0.5f,
                centerY = bottom + height * 0.5f
            };
        }

        /// <summary>
        /// Serialises the whole capture data with JsonUtility. Returns null on success, or the
        /// exception message, so that the caller can decide the outcome.
        /// </summary>
        private static string WriteFrameCaptureManifest(UnityQaFrameCaptureData captureData)
        {
            try
            {
                string json = JsonUtility.ToJson(captureData, true);
                File.WriteAllText(captureData.manifestPath, json);
                return null;
            }
            catch (Exception exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// Sums file sizes in all subfolders and returns 0 for a missing directory. A file whose
        /// size lookup throws IOException is skipped and adds nothing.
        /// </summary>
        private static long GetDirectoryBytes(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return 0;
            }

            long total = 0;
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch (IOException)
                {
                }
            }
            return total;
        }

        /// <summary>
        /// Every delete goes through this root check first. A path outside the root throws instead
        /// of being deleted, and the delete is recursive.
        /// </summary>
        private static void DeleteCaptureDirectory(string directory)
        {
            if (!UnityQaDriver.IsPathInsideFrameCaptureRoot(directory))
            {
                throw new IOException(
                    $"Refusing to delete frame capture path outside the approved root: '{directory}'.");
            }
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }

        /// <summary>
        /// Returns null for a blank or unknown id. Otherwise it returns the live status object,
        /// which later coroutine steps keep changing.
        /// </summary>
        public static UnityQaOperationStatus GetStatus(string operationId)
        {
            if (string.IsNullOrWhiteSpace(operationId))
            {
                return null;
            }

            if (!Operations.TryGetValue(operationId, out OperationRecord record))
            {
                return null;
            }

            // Elapsed time is refreshed only while the operation runs. Once it is done, the value
            // stays at the figure recorded when it finished.
            if (!record.status.isDone)
            {
                UpdateElapsed(record);
            }

            // Capture counters are updated by TryWriteFrame between polls, so the summary is
            // rebuilt on every call.
            if (record.frameCapture != null)
            {
                record.status.data = BuildFrameCaptureSummary(record.frameCapture);
            }

            return record.status;
        }

        /// <summary>
        /// Shared path for the polling waits: it probes once straight away and, only if that fails,
        /// keeps probing in a coroutine.
        /// </summary>
        private static UnityQaActionResult StartOperation(
            string kind,
            float timeoutSeconds,
            float pollIntervalSeconds,
            Func<UnityQaActionResult> probe,
            Func<UnityQaActionResult, UnityQaActionResult> onReady = null,
            object initialData = null)
        {
            if (!Application.isPlaying)
            {
                return UnityQaActionResult.Fail(
                    $"{kind} requires Play Mode so Unity can advance frames while waiting.",
                    null,
                    null);
            }

            // A zero or negative timeout becomes 5 seconds, with a floor of 0.05. The poll
            // interval defaults to 0.1 and is kept within 0.02 and the timeout. For example, a
            // timeout of 0.03 becomes 0.05, and a poll of 0.1 is then cut to 0.05.
            float effectiveTimeout = Mathf.Max(0.05f, timeoutSeconds <= 0f ? 5f : timeoutSeconds);
            float effectivePoll = Mathf.Clamp(
                pollIntervalSeconds <= 0f ? 0.1f : pollIntervalSeconds,
                0.02f,
                effectiveTimeout);

            OperationRecord record = CreateRecord(
                kind,
                effectiveTimeout,
                effectivePoll,
                initialData);
            // The record is registered before the first probe, so even an operation that finishes
            // immediately can be looked up by its id.
            Operations[record.status.operationId] = record;

            UnityQaActionResult firstProbe = probe();
            if (firstProbe.success)
            {
                // The returned result is Ok whenever the first probe passed. The outcome of
                // onReady is found in record.status.
                Complete(record, onReady != null ? onReady(firstProbe) : firstProbe);
                return UnityQaActionResult.Ok(
                    $"Operation '{record.status.operationId}' completed immediately.",
                    record.status.element,
                    record.status);
            }

            // The failed first probe is stored so that status shows why the wait has not finished
            // yet.
            record.status.message = firstProbe.message;
            record.status.result = firstProbe;
            record.status.element = firstProbe.element;
            UnityQaRuntimeOperationRunner runner = EnsureInstance();
            runner.StartCoroutine(RunOperation(record, probe, onReady));
            return UnityQaActionResult.Ok(
                $"Started operation '{record.status.operationId}'. Poll operation_status until isDone is true.",
                record.status.element,
                record.status);
        }

        private static IEnumerator RunOperation(
            OperationRecord record,
            Func<UnityQaActionResult> probe,
            Func<UnityQaActionResult, UnityQaActionResult> onReady)
        {
            // The first probe already ran, so each pass waits before probing. The timeout is
            // measured from record creation in real time. With timeout 1 and poll 0.3, probes run
            // near 0.3, 0.6, 0.9 and 1.2 seconds, so the last one can land after the timeout and
            // still succeed.
            while (Time.realtimeSinceStartup - record.startedAt < record.status.timeoutSeconds)
            {
                // WaitForSecondsRealtime ignores Time.timeScale, so a paused or slowed game does
                // not stretch the polling.
                yield return new WaitForSecondsRealtime(record.status.pollIntervalSeconds);
                UnityQaActionResult result = probe();
                record.status.message = result.message;
                record.status.result = result;
                record.status.element = result.element;
                UpdateElapsed(record);

                if (result.success)
                {
                    Complete(record, onReady != null ? onReady(result) : result);
                    yield break;
                }
            }

            // On timeout the operation is marked failed. The last probe's message is kept at the
            // end of the timeout text.
            UpdateElapsed(record);
            record.status.isDone = true;
            record.status.success = false;
            record.status.message =
                $"Operation '{record.status.operationId}' timed out after {record.status.timeoutSeconds:0.###} seconds. " +
                $"Last result: {record.status.message}";
        }

        private static OperationRecord CreateRecord(
            string kind,
            float timeoutSeconds,
            float pollIntervalSeconds,
            object initialData)
        {
            // Builds "qa-", a 14-digit UTC timestamp to the second, a dash, and the incremented
            // counter.
            string operationId =
                $"qa-{DateTime.UtcNow:yyyyMMddHHmmss}-{++nextOperationId}";
            float startedAt = Time.realtimeSinceStartup;
            return new OperationRecord
            {
                startedAt = startedAt,
                status = new UnityQaOperationStatus
                {
                    operationId = operationId,
                    kind = kind,
                    isDone = false,
                    success = false,
                    message = "Operation started.",
                    timeoutSeconds = timeoutSeconds,
                    pollIntervalSeconds = pollIntervalSeconds,
                    elapsedSeconds = 0.0,
                    data = initialData
                }
            };
        }

        /// <summary>
        /// A null result counts as a failure with a fixed message. status.data is left as it is.
        /// </summary>
        private static void Complete(OperationRecord record, UnityQaActionResult result)
        {
            UpdateElapsed(record);
            record.status.isDone = true;
            record.status.success = result != null && result.success;
            record.status.message = result != null ? result.message : "Operation completed with no result.";
            record.status.result = result;
            record.status.element = result != null ? result.element : null;
        }

        /// <summary>
        /// Elapsed time is real time since record creation, rounded to milliseconds.
        /// </summary>
        private static void UpdateElapsed(OperationRecord record)
        {
            if (record == null || record.status == null)
            {
                return;
            }
            record.status.elapsedSeconds = Math.Round(
                Time.realtimeSinceStartup - record.startedAt,
                3);
        }

        /// <summary>
        /// A destroyed host compares equal to null through Unity's overloaded check, so a new one
        /// is created in its place.
        /// </summary>
        private static UnityQaRuntimeOperationRunner EnsureInstance()
        {
            if (instance != null)
            {
                return instance;
            }

            // The host is hidden from the hierarchy and not saved, and DontDestroyOnLoad keeps its
            // coroutines running across scene loads.
            GameObject host = new GameObject("Quarira QA Runtime Operation Runner")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            DontDestroyOnLoad(host);
            instance = host.AddComponent<UnityQaRuntimeOperationRunner>();
            return instance;
        }

        /// <summary>
        /// startedAt is the realtimeSinceStartup value when the record was created. frameCapture is
        /// null for every operation that is not a frame capture.
        /// </summary>
        private sealed class OperationRecord
        {
            public float startedAt;
            public UnityQaOperationStatus status;
            public UnityQaFrameCaptureData frameCapture;
        }
    }
}
