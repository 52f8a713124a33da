/*
 * Builds and updates parts of the mobile preferences screen: the feedback form's text areas and
 * system-info checkbox, the app release and firmware history rows, info rows, section labels and
 * the support ID row. Taps and text edits change state on the view, such as feedback type,
 * severity, the system-info flag and the in-progress flag, and then call RefreshFeedbackControls,
 * which repaints the chips, counters, checkbox and submit button from that state. A send starts at
 * the click handler and runs a coroutine on the owner that polls the service task each frame.
 * CompleteFeedbackSubmission then shows the outcome and, on success, schedules a delayed clear of
 * the status text that a revision number can cancel. The support ID is fetched asynchronously once
 * and cached, and a copy tap waits for any pending load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using MPUIKIT;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMobileFlowController
{
    private sealed partial class MobilePreferencesRuntimeView
    {
        /// <summary>
        /// Builds a labelled multi-line input: a label, a rounded field, a masked viewport, and a
        /// text and placeholder that both fill the viewport. Each edit passes the new text to
        /// storeDraft and repaints the form, so counters and the submit state follow typing. The
        /// caller keeps the returned field, because CanSubmitFeedback and CountInputCharacters read
        /// its text.
        /// </summary>
        private TMP_InputField AddFeedbackTextArea(
            RectTransform parent,
            string label,
            string placeholder,
            float x,
            float y,
            float width,
            float height,
            Action<string> storeDraft)
        {
            // A trailing "*" marks the field as required. For example, "What happened?*" is shown
            // as "What happened?" followed by a red asterisk. The object names below still use the
            // raw label, asterisk included.
            bool required = label.EndsWith("*", StringComparison.Ordinal);
            string visibleLabel = required ? label.Substring(0, label.Length - 1) : label;
            string richVisibleLabel = required
                ? visibleLabel + "<color=#E12D2D>*</color>"
                : visibleLabel;

            TMP_Text labelText = AddText(
                parent,
                label + " Label",
                richVisibleLabel,
                x,
                y,
                width,
                FirmwareBulletMinHeight,
                12f,
                TextTertiaryColor,
                MobileTypographyWeight.Regular);
            // Rich text must be on, or the color tag would appear as literal text.
            labelText.richText = true;
            labelText.alignment = TextAlignmentOptions.TopLeft;

            // The field starts 23 units below the label and takes the rest of the height, but is
            // never shorter than 58. A height of 120 gives a 97-unit field, and a height of 70 is
            // raised to 58.
            float fieldHeight = Mathf.Max(58f, height - 23f);
            RectTransform inputRect = AddRoundedRect(
                parent,
                label + " Input",
                x,
                y + 23f,
                width,
                fieldHeight,
                NeutralSoftColor,
                2f,
                clipChildren: true);
            // The field's outline is a fixed 1-unit border.
            SetOutline(inputRect, ControlBorderColor, 1f);
            TMP_InputField input = inputRect.gameObject.AddComponent<TMP_InputField>();
            input.lineType = TMP_InputField.LineType.MultiLineNewline;
            // The 1000-character limit matches the "/ 1000" counters and the clamp in
            // CountInputCharacters.
            input.characterLimit = 1000;
            // Transition is None, so focus and press states do not tint the rounded background.
            input.transition = Selectable.Transition.None;

            // The viewport is inset 13 units horizontally and 11 vertically, so it is 26 narrower
            // and 22 shorter than the field. Each size is kept at least 1 unit, so a tiny field
            // cannot produce a zero or negative rect.
            RectTransform textArea = MainMobileFlowController.CreateUiRect("Text Viewport", inputRect);
            SetTopLeft(
                textArea,
                13f,
                11f,
                Mathf.Max(1f, width - 26f),
                Mathf.Max(1f, fieldHeight - 22f));
            // RectMask2D clips long text to the viewport, with no extra padding.
            textArea.gameObject.AddComponent<RectMask2D>().padding = Vector4.zero;

            RectTransform textRect = MainMobileFlowController.CreateUiRect("Text Area", textArea);
            StretchToFill(textRect);
            TextMeshProUGUI text = textRect.gameObject.AddComponent<TextMeshProUGUI>();
            text.name = "Text";
            text.text = string.Empty;
            text.fontSize = 14f;
            text.fontStyle = FontStyles.Normal;
            text.color = TextPrimaryColor;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.textWrappingMode = TextWrappingModes.Normal;
            // ScrollRect overflow lets the input field scroll the text inside the masked viewport
            // instead of cutting it off.
            text.overflowMode = TextOverflowModes.ScrollRect;
            // Raycasts are off on both texts, so taps reach the input field itself.
            text.raycastTarget = false;
            owner.ApplyRuntimeTypography(text, FontStyles.Normal, MobileTypographyWeight.Regular);
            owner.ApplyMobileTextMeshProPerformanceSettings(text);

            RectTransform placeholderRect = MainMobileFlowController.CreateUiRect("Placeholder Area", textArea);
            StretchToFill(placeholderRect);
            TextMeshProUGUI placeholderText = placeholderRect.gameObject.AddComponent<TextMeshProUGUI>();
            placeholderText.name = "Placeholder";
            placeholderText.text = placeholder;
            placeholderText.fontSize = 14f;
            placeholderText.fontStyle = FontStyles.Normal;
            placeholderText.color = TextTertiaryColor;
            placeholderText.alignment = TextAlignmentOptions.TopLeft;
            placeholderText.textWrappingMode = TextWrappingModes.Normal;
            // Placeholder text that is too long ends in an ellipsis rather than scrolling.
            placeholderText.overflowMode = TextOverflowModes.Ellipsis;
            placeholderText.raycastTarget = false;
            owner.ApplyRuntimeTypography(placeholderText, FontStyles.Normal, MobileTypographyWeight.Regular);
            owner.ApplyMobileTextMeshProPerformanceSettings(placeholderText);

            // The viewport, text and placeholder must be assigned before the field is used, or it
            // has nothing to render into.
            input.textViewport = textArea;
            input.textComponent = text;
            input.placeholder = placeholderText;
            input.onValueChanged.AddListener(value =>
            {
                // A null value is stored as an empty string, so the draft store never receives
                // null.
                storeDraft?.Invoke(value ?? string.Empty);
                RefreshFeedbackControls();
            });

            return input;
        }

        /// <summary>
        /// Adds a tappable row for the "include system information" option. A tap anywhere on the
        /// row flips includeFeedbackSystemInfo and repaints. The checkbox image and checkmark are
        /// kept in fields so RefreshFeedbackControls can set their colors and visibility.
        /// </summary>
        private void AddSystemInfoCheckbox(RectTransform parent, float y, string detailText)
        {
            RectTransform row = AddRoundedRect(parent, "Include System Information Row", 16f, y, InnerContentWidth, 96f, AccentSoftColor, 2f, clipChildren: true);
            SetOutline(row, SystemInfoBorderColor, 1f);
            AddButton(row, () =>
            {
                includeFeedbackSystemInfo = !includeFeedbackSystemInfo;
                RefreshFeedbackControls();
            });

            // The checkbox background image is cached here, and its fill and outline are set later
            // from the flag.
            RectTransform checkbox = AddRoundedRect(row, "Checkbox Outline", 13f, FirmwareBulletLineHeight, 14f, 14f, SurfaceColor, 1f, clipChildren: false);
            feedbackSystemInfoCheckboxImage = checkbox.GetComponent<MPImageBasic>();
            SetOutline(checkbox, TextPrimaryColor, 1f);
            // The checkmark is always created, and RefreshFeedbackControls shows it only while the
            // flag is set.
            feedbackSystemInfoCheckText = AddText(checkbox, "Checkmark", "✓", 0f, -1f, 14f, 14f, 10f, Color.white, MobileTypographyWeight.SemiBold);
            feedbackSystemInfoCheckText.alignment = TextAlignmentOptions.Center;
            AddText(row, "Title", "Include system information", 39f, 13f, Mathf.Max(160f, InnerContentWidth - 52f), MobileTopNavigationNotificationIconSize, 14f, TextPrimaryColor, MobileTypographyWeight.Medium);
            // The title and detail widths are the inner width minus 52, but never less than 160.
            TMP_Text detail = AddText(row, "Detail", detailText, 39f, 36f, Mathf.Max(160f, InnerContentWidth - 52f), 48f, 12f, TextTertiaryColor, MobileTypographyWeight.Regular);
            detail.textWrappingMode = TextWrappingModes.Normal;
            detail.overflowMode = TextOverflowModes.Overflow;
            // The detail wraps and may take up to three lines inside the 48-unit slot.
            detail.maxVisibleLines = 3;
        }

        /// <summary>
        /// Adds one release entry, with the version and title on the left and the date
        /// right-aligned in an 86-unit column. The optional divider is drawn at the row's top edge.
        /// </summary>
        private void AddAppVersionReleaseRow(RectTransform parent, float y, QuariraAppReleaseInfo.AppReleaseEntry release, bool divider)
        {
            if (divider)
            {
                AddFullWidthDivider(parent, y);
            }

            string version = BuildAppReleaseVersionText(release);
            string title = BuildAppReleaseTitleText(release);
            string date = BuildAppReleaseDateText(release);
            // The left texts stop 24 units before the date column, with minimum widths of 74 and
            // 150, so they stay readable on narrow layouts.
            float dateX = RightAlignedX(86f, 16f);

            AddText(parent, version + " Version", version, 16f, y + 11f, Mathf.Max(74f, dateX - 24f), 17f, 12f, TextPrimaryColor, MobileTypographyWeight.Medium);
            AddText(parent, version + " Title", title, 16f, y + 31f, Mathf.Max(150f, dateX - 24f), 16f, 11f, TextTertiaryColor, MobileTypographyWeight.Regular);
            AddText(parent, version + " Date", date, dateX, y + MobileTopNavigationNotificationIconSize, 86f, 16f, 10f, TextTertiaryColor, MobileTypographyWeight.Regular).alignment = TextAlignmentOptions.Right;
        }

        /// <summary>
        /// Sets the update banner and the six notification and privacy switches from the
        /// preferences service. A null service turns every switch off.
        /// </summary>
        private void RefreshAppPreferences(QuariraPreferencesService preferences)
        {
            SetText(appUpdateBannerTitleText, "Quarira is up to date");
            SetText(appUpdateBannerDetailText, BuildLatestAppReleaseDetail());
            UpdateSwitch(appNotificationsTrackImage, appNotificationsKnobRect, preferences != null && preferences.NotificationsEnabled);
            UpdateSwitch(appProductUpdatesTrackImage, appProductUpdatesKnobRect, preferences != null && preferences.ProductDeviceUpdatesNotificationsEnabled);
            UpdateSwitch(appContentUpdatesTrackImage, appContentUpdatesKnobRect, preferences != null && preferences.ContentExperiencesNotificationsEnabled);
            UpdateSwitch(appNewsTrackImage, appNewsKnobRect, preferences != null && preferences.NewsPromotionsNotificationsEnabled);
            UpdateSwitch(appAnalyticsTrackImage, appAnalyticsKnobRect, preferences != null && preferences.AnalyticsEnabled);
            UpdateSwitch(appCrashReportsTrackImage, appCrashReportsKnobRect, preferences != null && preferences.CrashReportsEnabled);
        }

        /// <summary>
        /// Repaints the whole feedback form from the current state. It is called after every input
        /// change, chip or checkbox toggle, and submit phase, so any new piece of feedback state
        /// must also be reflected here.
        /// </summary>
        private void RefreshFeedbackControls()
        {
            // Each type chip is filled with the accent color when selected and neutral otherwise.
            // Its label and optional icon switch between white and tertiary gray to match.
            foreach (KeyValuePair<MobileFeedbackType, MPImageBasic> pair in feedbackTypeImages)
            {
                bool selected = pair.Key == feedbackType;
                pair.Value.color = selected ? AccentColor : NeutralSoftColor;
                pair.Value.OutlineColor = selected ? AccentColor : BorderColor;
                pair.Value.OutlineWidth = 1f;
                if (feedbackTypeTexts.TryGetValue(pair.Key, out TMP_Text text))
                {
                    text.color = selected ? Color.white : TextTertiaryColor;
                }

                // Icon entries may be missing or destroyed, so both the lookup and the null check
                // guard them.
                if (feedbackTypeIconGraphics.TryGetValue(pair.Key, out Graphic icon) && icon != null)
                {
                    icon.color = selected ? Color.white : TextTertiaryColor;
                }
            }

            // Severity chips use their own selected color and border color in the same way.
            foreach (KeyValuePair<MobileFeedbackSeverity, MPImageBasic> pair in feedbackSeverityImages)
            {
                bool selected = pair.Key == feedbackSeverity;
                pair.Value.color = selected ? SeveritySelectedColor : NeutralSoftColor;
                pair.Value.OutlineColor = selected ? SeveritySelectedColor : ControlBorderColor;
                pair.Value.OutlineWidth = 1f;
                if (feedbackSeverityTexts.TryGetValue(pair.Key, out TMP_Text text))
                {
                    text.color = selected ? Color.white : TextTertiaryColor;
                }
            }

            // The counters show the clamped length against the 1000 limit, for example "250 /
            // 1000".
            SetText(feedbackWhatCounterText, CountInputCharacters(feedbackWhatHappenedInput) + " / 1000");
            SetText(feedbackStepsCounterText, CountInputCharacters(feedbackStepsInput) + " / 1000");

            // The button is enabled only when the required text is present and no send is running.
            // This blocks double submits alongside the guard in HandleSendFeedbackClicked.
            bool canSubmit = CanSubmitFeedback() && !feedbackSubmitInProgress;
            if (feedbackSubmitButton != null)
            {
                feedbackSubmitButton.interactable = canSubmit;
            }
            if (feedbackSubmitImage != null)
            {
                feedbackSubmitImage.color = canSubmit ? AccentColor : ControlBorderColor;
                feedbackSubmitImage.OutlineWidth = 0f;
            }
            // While a send runs, the label reads "Sending...", and otherwise it names the selected
            // feedback type.
            SetText(feedbackSubmitText, feedbackSubmitInProgress ? "Sending..." : BuildFeedbackSubmitLabel());
            if (feedbackSubmitText != null)
            {
                feedbackSubmitText.color = canSubmit ? Color.white : TextTertiaryColor;
            }
            if (feedbackSubmitIconGraphic != null)
            {
                feedbackSubmitIconGraphic.color = canSubmit ? Color.white : TextTertiaryColor;
            }

            // The checkbox is filled and outlined with the accent color when on, and shows a
            // surface fill with a tertiary outline when off.
            if (feedbackSystemInfoCheckboxImage != null)
            {
                feedbackSystemInfoCheckboxImage.color = includeFeedbackSystemInfo ? AccentColor : SurfaceColor;
                feedbackSystemInfoCheckboxImage.OutlineColor = includeFeedbackSystemInfo ? AccentColor : TextTertiaryColor;
                feedbackSystemInfoCheckboxImage.OutlineWidth = 1f;
            }
            if (feedbackSystemInfoCheckText != null)
            {
                feedbackSystemInfoCheckText.gameObject.SetActive(includeFeedbackSystemInfo);
            }
        }

        /// <summary>
        /// Returns 0 for a missing field or empty text, and otherwise the length capped at 1000.
        /// </summary>
        private int CountInputCharacters(TMP_InputField input)
        {
            if (input == null || string.IsNullOrEmpty(input.text))
            {
                return 0;
            }

            return Mathf.Min(1000, input.text.Length);
        }

        /// <summary>
        /// The "what happened" text must have non-whitespace content for every type. Compliments
        /// need nothing else, while every other type also needs non-blank steps text.
        /// </summary>
        private bool CanSubmitFeedback()
        {
            if (feedbackWhatHappenedInput == null ||
                string.IsNullOrWhiteSpace(feedbackWhatHappenedInput.text))
            {
                return false;
            }

            return feedbackType == MobileFeedbackType.Compliment ||
                (feedbackStepsInput != null && !string.IsNullOrWhiteSpace(feedbackStepsInput.text));
        }

        /// <summary>
        /// Any value not listed here, including the bug type, falls to the default bug-report
        /// label. The same holds in the two label builders below.
        /// </summary>
        private string BuildFeedbackSubmitLabel()
        {
            switch (feedbackType)
            {
                case MobileFeedbackType.Feature:
                    return "Send Feature Request";
                case MobileFeedbackType.Feedback:
                    return "Send Feedback";
                case MobileFeedbackType.Compliment:
                    return "Send Compliment";
                default:
                    return "Send Bug Report";
            }
        }

        private string BuildFeedbackTypeLabel()
        {
            switch (feedbackType)
            {
                case MobileFeedbackType.Feature:
                    return "Feature Request";
                case MobileFeedbackType.Feedback:
                    return "General Feedback";
                case MobileFeedbackType.Compliment:
                    return "Compliment";
                default:
                    return "Bug Report";
            }
        }

        private string BuildFeedbackSeverityLabel()
        {
            switch (feedbackSeverity)
            {
                case MobileFeedbackSeverity.Medium:
                    return "Medium";
                case MobileFeedbackSeverity.High:
                    return "High";
                case MobileFeedbackSeverity.Critical:
                    return "Critical";
                default:
                    return "Low";
            }
        }

        /// <summary>
        /// Maps the form state into a service payload. For a compliment, the second field's text
        /// goes into ExpectedBehavior, and both StepsToReproduce and Severity are left empty. For
        /// other types, the steps go into StepsToReproduce, and ExpectedBehavior holds the fixed
        /// "See steps to reproduce." text, or is empty when the steps are blank.
        /// </summary>
        private QuariraFeedbackSubmission BuildFeedbackSubmission()
        {
            bool compliment = feedbackType == MobileFeedbackType.Compliment;
            string steps = feedbackStepsInput == null ? string.Empty : feedbackStepsInput.text;
            return new QuariraFeedbackSubmission
            {
                FeedbackType = BuildFeedbackTypeLabel(),
                Severity = feedbackType == MobileFeedbackType.Compliment ? string.Empty : BuildFeedbackSeverityLabel(),
                Topic = "Mobile App Preferences",
                WhatHappened = feedbackWhatHappenedInput == null ? string.Empty : feedbackWhatHappenedInput.text,
                ExpectedBehavior = compliment
                    ? steps
                    : string.IsNullOrWhiteSpace(steps) ? string.Empty : "See steps to reproduce.",
                StepsToReproduce = compliment ? string.Empty : steps,
                Surface = "mobile_app_preferences",
                IncludeSystemInfo = includeFeedbackSystemInfo
            };
        }

        /// <summary>
        /// Starts a send only when none is running and the form passes CanSubmitFeedback. The hint
        /// message depends on whether the form is a compliment or needs steps.
        /// </summary>
        private void HandleSendFeedbackClicked()
        {
            if (feedbackSubmitInProgress)
            {
                return;
            }

            if (!CanSubmitFeedback())
            {
                ShowAppStatus(feedbackType == MobileFeedbackType.Compliment
                    ? "Tell us what you enjoyed before sending your compliment."
                    : "Add what happened and the steps to reproduce before sending feedback.");
                return;
            }

            // The coroutine runs on the owner, because this view is not a MonoBehaviour. The
            // handle is kept in feedbackSubmitRoutine.
            feedbackSubmitRoutine = owner.StartCoroutine(SubmitFeedbackRoutine());
        }

        /// <summary>
        /// The in-progress flag is set and the controls are repainted before the service call, so
        /// the button is disabled and shows "Sending..." at once. The task is then polled once per
        /// frame instead of awaited, so the result is handled on the main thread inside the
        /// coroutine.
        /// </summary>
        private IEnumerator SubmitFeedbackRoutine()
        {
            feedbackSubmitInProgress = true;
            ShowAppStatus("Sending feedback...");
            RefreshFeedbackControls();

            Task<QuariraFeedbackSubmitResult> submitTask = null;
            try
            {
                // If SubmitAsync throws synchronously, submitTask stays null and the loop below is
                // skipped. That case becomes a "could not start" failure.
                submitTask = QuariraFeedbackService.SubmitAsync(BuildFeedbackSubmission());
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[MainMobileFlowController] Mobile feedback submit could not start. exception=" + exception.GetType().Name);
            }

            // yield return null resumes the coroutine on the next frame, so this wait does not
            // block the UI.
            while (submitTask != null && !submitTask.IsCompleted)
            {
                yield return null;
            }

            QuariraFeedbackSubmitResult result;
            if (submitTask == null)
            {
                result = QuariraFeedbackSubmitResult.Failed("The feedback service could not start.");
            }
            else if (submitTask.IsFaulted || submitTask.IsCanceled)
            {
                Exception exception = submitTask.Exception != null ? submitTask.Exception.GetBaseException() : null;
                Debug.LogWarning("[MainMobileFlowController] Mobile feedback submit failed. exception=" + (exception != null ? exception.GetType().Name : "Unknown"));
                result = QuariraFeedbackSubmitResult.Failed("The feedback service could not submit the report.");
            }
            else
            {
                // Result is read only after checking for fault or cancellation, so here it does
                // not throw.
                result = submitTask.Result;
            }

            CompleteFeedbackSubmission(result);
        }

        /// <summary>
        /// Ends a send on every path. It treats a null result as a failure, clears the in-progress
        /// state, shows "Title: Details" in the status text and repaints the form.
        /// </summary>
        private void CompleteFeedbackSubmission(QuariraFeedbackSubmitResult result)
        {
            if (result == null)
            {
                result = QuariraFeedbackSubmitResult.Failed("The feedback service returned no result. Try again later.");
            }

            // The in-progress flag is cleared before the repaint, so the submit button can
            // re-enable according to the form's content.
            feedbackSubmitInProgress = false;
            feedbackSubmitRoutine = null;

            if (!result.Success)
            {
                Debug.LogWarning("[MainMobileFlowController] Mobile feedback submit completed without success. status=" + result.Status);
            }

            ShowAppStatus(result.Title + ": " + result.Details);
            RefreshFeedbackControls();

            // Only a success schedules the automatic clear, so failure messages stay until
            // something else replaces them.
            if (result.Success)
            {
                // The revision is captured after the status text is shown. The delayed clear runs
                // only if no other change has moved the revision since then.
                int statusRevision = feedbackStatusRevision;
                feedbackStatusDismissRoutine = owner.StartCoroutine(DismissFeedbackSuccessStatusAfterDelay(statusRevision));
            }
        }

        /// <summary>
        /// Waits 5 seconds of real time, so a paused or scaled timescale does not stretch the wait.
        /// It then clears the status text, unless feedbackStatusRevision has changed, which means
        /// the status has since been taken over.
        /// </summary>
        private IEnumerator DismissFeedbackSuccessStatusAfterDelay(int statusRevision)
        {
            yield return new WaitForSecondsRealtime(5f);
            feedbackStatusDismissRoutine = null;

            if (statusRevision != feedbackStatusRevision)
            {
                yield break;
            }

            // The revision is increased before clearing, so any other pending dismissal holding
            // the older value does nothing.
            feedbackStatusRevision++;
            SetText(appStatusText, string.Empty);
        }

        /// <summary>
        /// Stops a pending success-status clear, if there is one, and forgets its handle.
        /// </summary>
        private void CancelFeedbackStatusDismissal()
        {
            if (feedbackStatusDismissRoutine != null)
            {
                owner.StopCoroutine(feedbackStatusDismissRoutine);
                feedbackStatusDismissRoutine = null;
            }
        }

        /// <summary>
        /// Flips the version history flag. The content is rebuilt because the number of rows
        /// changes, and Refresh then repaints the newly built controls from the current state.
        /// </summary>
        private void ToggleAppVersionHistoryExpanded()
        {
            appVersionHistoryExpanded = !appVersionHistoryExpanded;
            RebuildAppPreferencesContentPreservingScroll();
            Refresh();
        }

        /// <summary>
        /// Saves the normalized scroll position, clears and rebuilds every child of the content,
        /// then restores that position. Because the value is a 0–1 fraction, a taller or shorter
        /// rebuilt list keeps the same relative position rather than the same pixel offset.
        /// </summary>
        private void RebuildAppPreferencesContentPreservingScroll()
        {
            if (appScrollRect == null || appScrollRect.content == null)
            {
                return;
            }

            float normalizedPosition = appScrollRect.verticalNormalizedPosition;
            ClearChildren(appScrollRect.content);
            BuildAppPreferencesContent(appScrollRect.content);
            appScrollRect.verticalNormalizedPosition = Mathf.Clamp01(normalizedPosition);
        }

        /// <summary>
        /// Scrolls so the stored anchor offset sits at the top of the viewport. Unknown anchors use
        /// offset 0, which is the top.
        /// </summary>
        public void ScrollAppPreferencesToAnchor(MobileAppPreferencesAnchor anchor)
        {
            if (appScrollRect == null || appScrollRect.content == null || appScrollRect.viewport == null)
            {
                return;
            }

            // Canvases are updated first so the content and viewport rects reflect the latest
            // layout before their heights are read.
            Canvas.ForceUpdateCanvases();
            if (!appPreferenceAnchors.TryGetValue(anchor, out float anchorY))
            {
                anchorY = 0f;
            }

            // The larger of the rect height and sizeDelta is used as the content height.
            float contentHeight = Mathf.Max(appScrollRect.content.rect.height, appScrollRect.content.sizeDelta.y);
            float viewportHeight = Mathf.Max(1f, appScrollRect.viewport.rect.height);
            float scrollableHeight = Mathf.Max(1f, contentHeight - viewportHeight);
            // Normalized position 1 is the top. For example, with 2000 units of content, an
            // 800-unit viewport and an anchor at 600, the scrollable height is 1200 and the
            // position is 1 − 0.5 = 0.5. Anchors beyond the scroll range clamp to the bottom.
            appScrollRect.verticalNormalizedPosition = 1f - Mathf.Clamp01(anchorY / scrollableHeight);
        }

        /// <summary>
        /// Loads the support ID once and caches it. The in-progress flag stops a second request
        /// while one is pending, and HandleCopySupportIdClicked waits on that flag.
        /// </summary>
        private async void EnsureSupportIdLoaded()
        {
            if (!string.IsNullOrWhiteSpace(supportId))
            {
                RefreshSupportIdRow();
                return;
            }

            if (supportIdLoadInProgress)
            {
                return;
            }

            // The flag is set before the first await, so it is already true when this async void
            // call returns control to a caller such as HandleCopySupportIdClicked.
            supportIdLoadInProgress = true;
            string resolvedSupportId = await QuariraAnalyticsService.GetSupportIdAsync();
            supportIdLoadInProgress = false;

            // After the await, the owner may have been destroyed. Unity's null comparison catches
            // that case, so nothing is written to dead UI.
            if (owner == null)
            {
                return;
            }

            // A null ID becomes an empty string, which leaves the row in its retry state.
            supportId = resolvedSupportId ?? string.Empty;
            RefreshSupportIdRow();
        }

        /// <summary>
        /// Copies the support ID to the system clipboard, loading it first if needed. If a load is
        /// already running, EnsureSupportIdLoaded returns at once and the loop waits for that load
        /// instead.
        /// </summary>
        private async void HandleCopySupportIdClicked()
        {
            if (string.IsNullOrWhiteSpace(supportId))
            {
                EnsureSupportIdLoaded();
                while (supportIdLoadInProgress)
                {
                    // Task.Yield gives control back between checks, so the wait does not freeze
                    // the frame.
                    await Task.Yield();
                }
            }

            // If the load failed or the owner is gone, the row is refreshed to show its retry text
            // and nothing is copied.
            if (owner == null || string.IsNullOrWhiteSpace(supportId))
            {
                RefreshSupportIdRow();
                return;
            }

            GUIUtility.systemCopyBuffer = supportId;
            SetText(supportIdActionText, "Copied");
            // Any earlier label timer is stopped so each copy tap restarts the full 2-second
            // "Copied" period.
            if (supportIdCopiedRoutine != null)
            {
                owner.StopCoroutine(supportIdCopiedRoutine);
            }

            supportIdCopiedRoutine = owner.StartCoroutine(RestoreSupportIdCopyLabelAfterDelay());
        }

        /// <summary>
        /// Restores the "Copy" label after 2 seconds of real time and clears the handle, so
        /// RefreshSupportIdRow may manage the label again.
        /// </summary>
        private IEnumerator RestoreSupportIdCopyLabelAfterDelay()
        {
            yield return new WaitForSecondsRealtime(2f);
            supportIdCopiedRoutine = null;
            SetText(supportIdActionText, "Copy");
        }

        /// <summary>
        /// Shows the cached ID, or a loading or retry message when there is none. While the
        /// "Copied" timer runs, the action label is left unchanged so a refresh does not cut it
        /// short.
        /// </summary>
        private void RefreshSupportIdRow()
        {
            if (!string.IsNullOrWhiteSpace(supportId))
            {
                SetText(supportIdValueText, supportId);
                if (supportIdCopiedRoutine == null)
                {
                    SetText(supportIdActionText, "Copy");
                }
                return;
            }

            SetText(
                supportIdValueText,
                supportIdLoadInProgress ? "Loading this app installation's Support ID..." : "Support ID is temporarily unavailable. Tap to retry.");
            SetText(supportIdActionText, supportIdLoadInProgress ? "Loading" : "Retry");
        }

        /// <summary>
        /// A blank URL shows a "not linked yet" status instead of opening anything. The "Opening"
        /// status is shown only when TryOpenUrl reports success.
        /// </summary>
        private void OpenExternalUrl(string url, string label)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                ShowAppStatus(label + " is not linked yet.");
                return;
            }

            if (QuariraExternalLinks.TryOpenUrl(url))
            {
                ShowAppStatus("Opening " + label + "...");
            }
        }

        private string BuildLatestAppReleaseDetail()
        {
            return QuariraAppReleaseInfoProvider.BuildDisplayVersionLine();
        }

        /// <summary>
        /// Takes up to the first three non-null, non-empty release entries, in list order. If none
        /// qualify, it falls back to the provider's single latest release, so the caller always
        /// gets at least one row.
        /// </summary>
        private static List<QuariraAppReleaseInfo.AppReleaseEntry> BuildAppReleaseRows()
        {
            List<QuariraAppReleaseInfo.AppReleaseEntry> rows = new List<QuariraAppReleaseInfo.AppReleaseEntry>();
            QuariraAppReleaseInfo info = QuariraAppReleaseInfoProvider.Info;
            if (info != null && info.Releases != null)
            {
                IReadOnlyList<QuariraAppReleaseInfo.AppReleaseEntry> releases = info.Releases;
                for (int index = 0; index < releases.Count && rows.Count < 3; index++)
                {
                    QuariraAppReleaseInfo.AppReleaseEntry entry = releases[index];
                    if (entry != null && !entry.IsEmpty)
                    {
                        rows.Add(entry);
                    }
                }
            }

            if (rows.Count == 0)
            {
                rows.Add(QuariraAppReleaseInfoProvider.LatestRelease);
            }

            return rows;
        }

        /// <summary>
        /// Uses the cleaned release version and falls back to Application.version, then to "Version
        /// unavailable". A "v" is added unless one is already there in either case: "1.4.2" becomes
        /// "v1.4.2", and "V2" stays "V2".
        /// </summary>
        private static string BuildAppReleaseVersionText(QuariraAppReleaseInfo.AppReleaseEntry release)
        {
            string version = release != null ? CleanReleaseDisplayText(release.Version) : string.Empty;
            if (string.IsNullOrWhiteSpace(version))
            {
                version = CleanReleaseDisplayText(Application.version);
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                return "Version unavailable";
            }

            return version.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? version : "v" + version;
        }

        /// <summary>
        /// A missing or blank title falls back to a fixed generic update line.
        /// </summary>
        private static string BuildAppReleaseTitleText(QuariraAppReleaseInfo.AppReleaseEntry release)
        {
            string title = release != null ? CleanReleaseDisplayText(release.Title) : string.Empty;
            if (!string.IsNullOrWhiteSpace(title))
            {
                return title;
            }

            return "Latest Quarira Scent Studio update";
        }

        /// <summary>
        /// Parses the date with the invariant culture and reformats it as an abbreviated month
        /// name, day and four-digit year. Text that does not parse is shown as given, and a blank
        /// date gives an empty column.
        /// </summary>
        private static string BuildAppReleaseDateText(QuariraAppReleaseInfo.AppReleaseEntry release)
        {
            string rawDate = release != null ? CleanReleaseDisplayText(release.ReleaseDate) : string.Empty;
            if (string.IsNullOrWhiteSpace(rawDate))
            {
                return string.Empty;
            }

            if (DateTime.TryParse(rawDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime parsedDate))
            {
                return parsedDate.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
            }

            return rawDate;
        }

        /// <summary>
        /// Adds a 49-unit row with an icon, a label at x 52 and a right-aligned value starting at x
        /// 166. The row is tappable only when an action is given. The value text is returned so the
        /// caller can update it later.
        /// </summary>
        private TMP_Text AddInfoRow(RectTransform parent, float y, string icon, string label, string value, bool chevron = false, UnityEngine.Events.UnityAction action = null)
        {
            RectTransform row = MainMobileFlowController.CreateUiRect(label + " Row", parent);
            SetTopLeft(row, 0f, y, contentWidth, 49f);
            if (action != null)
            {
                AddButton(row, action);
            }

            CreateIconCell(row, 14f, 10f, 28f, 28f, icon, new Color32(246, 247, 251, 255), TextSecondaryColor);
            AddText(row, label + " Label", label, 52f, 14f, 150f, FirmwareBulletMinHeight, 12f, TextSecondaryColor, MobileTypographyWeight.Regular);
            // A chevron reserves 55 units on the right instead of 16. For example, a content width
            // of 360 with a chevron gives a value width of 360 − 166 − 55 = 139, never less than
            // 80.
            float rightMargin = chevron ? 55f : 16f;
            TMP_Text valueText = AddText(row, label + " Value", value, 166f, 14f, Mathf.Max(80f, contentWidth - 166f - rightMargin), FirmwareBulletMinHeight, 12f, TextPrimaryColor, MobileTypographyWeight.SemiBold);
            valueText.alignment = TextAlignmentOptions.Right;
            if (chevron)
            {
                AddChevron(row, ChevronX, 16f, TextTertiaryColor);
            }

            // No divider is drawn at y 0, so the first row in a list has no line above it.
            if (y > 0f)
            {
                AddDivider(parent, y);
            }

            return valueText;
        }

        /// <summary>
        /// Adds one firmware history entry and returns bindings to its version, detail and date
        /// texts, so later refreshes can change them without rebuilding. The detail wraps within
        /// detailHeight and is clamped to at least one visible line, with an ellipsis on overflow.
        /// </summary>
        private FirmwareHistoryRowBinding AddFirmwareDetailsRow(RectTransform parent, float y, string version, string detail, string date, float detailHeight = 16f, int detailMaxVisibleLines = 1)
        {
            float dateX = RightAlignedX(88f, 16f);
            TMP_Text versionText = AddText(parent, version + " Version", version, 16f, y + 9f, Mathf.Max(82f, dateX - 24f), 17f, 12f, TextPrimaryColor, MobileTypographyWeight.Medium);
            TMP_Text detailText = AddText(parent, version + " Detail", detail, 16f, y + 28f, Mathf.Max(150f, dateX - 24f), detailHeight, 11f, TextTertiaryColor, MobileTypographyWeight.Regular);
            detailText.textWrappingMode = TextWrappingModes.Normal;
            detailText.overflowMode = TextOverflowModes.Ellipsis;
            detailText.maxVisibleLines = Mathf.Max(1, detailMaxVisibleLines);
            TMP_Text dateText = AddText(parent, version + " Date", date, dateX, y + FirmwareBulletLineHeight, 88f, 16f, 10f, TextTertiaryColor, MobileTypographyWeight.Regular);
            dateText.alignment = TextAlignmentOptions.Right;

            return new FirmwareHistoryRowBinding
            {
                versionText = versionText,
                detailText = detailText,
                dateText = dateText
            };
        }

        /// <summary>
        /// Adds an uppercase-style section caption 28 units below y, with wide character spacing,
        /// no wrapping and no raycasts, built directly as a TextMeshPro component rather than
        /// through AddText.
        /// </summary>
        private void AddDeviceSectionLabel(Transform parent, float y, string text)
        {
            RectTransform rect = MainMobileFlowController.CreateUiRect(text + " Label", parent);
            SetTopLeft(rect, 4f, y + 28f, contentWidth, FirmwareBulletLineHeight);
            TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 11f;
            label.fontStyle = FontStyles.Normal;
            label.color = TextTertiaryColor;
            label.alignment = TextAlignmentOptions.Left;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            label.characterSpacing = 5.5f;
            label.raycastTarget = false;
        }
    }
}
