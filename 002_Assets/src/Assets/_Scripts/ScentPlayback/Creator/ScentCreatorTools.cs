/*
 * Drives the panel used to add or edit one scent block, which slides up from below the screen.
 * AdjustSliders fills the controls from a selected block and switches to edit mode. With null it
 * resets to create-mode defaults: duration 3 and intensity 5. Both paths cap the duration slider
 * with the scent timeline's FindMaxDuration. ShowModal and HideModal use isModalShowing to ignore
 * repeated calls, and they animate the panel's anchored position over 0.25 s.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;

public class ScentCreatorTools : MonoBehaviour
{
    [SerializeField] private ScentData tempScentData;
    [SerializeField] private TextMeshProUGUI scentCreatorStateLabel;
    [SerializeField] private TextMeshProUGUI scentInstructionButtonStateLabel;
    [SerializeField] private ScentSelectionButton scentSelectionButton;
    [SerializeField] private ScentDurationSlider scentDurationSlider;
    [SerializeField] private ScentIntensitySlider scentIntensitySlider;
    [SerializeField] private ScentCreateButton scentCreateButton;
    [SerializeField] private ScentAddInstructionButton scentAddInstructionButton;
    [SerializeField] private Button scentRemoveButton;

    
    private RectTransform rectTransform;
    /// <summary>
    /// Makes ShowModal and HideModal idempotent: a second call in the same state starts no new
    /// animation.
    /// </summary>
    private bool isModalShowing;


    private void Start()
    {
        rectTransform = GetComponent<RectTransform>();
        Vector3 animationPosition = rectTransform.anchoredPosition3D;
        // Starts one screen height below its anchor, for example y = -1080 on a 1080-pixel-tall
        // screen, which is the position ShowModal slides up from.
        animationPosition.y = -Screen.height;
        rectTransform.anchoredPosition3D = animationPosition;
    }

    private void OnEnable()
    {
        if (Singleton<TimelineManager>.Instance.CurrentTimelineState == TimelineManager.TimelineState.SelectMedia)
        {
            // The panel slides away when the timeline is back in media selection.
            HideModal();
        }
    }

    public void AdjustSliders(ScentBlock currentScentBlock)
    {
        if (currentScentBlock != null)
        {
            scentSelectionButton.SetScentName(currentScentBlock.timedOdor.odorName);
            // The WithoutNotification setters update the sliders without firing their change
            // handlers while the panel is filled.
            scentDurationSlider.ValueChangedWithoutNotification(currentScentBlock.GetDuration());
            scentIntensitySlider.ValueChangedWithoutNotification(currentScentBlock.GetIntensity());

            // Timestamp and duration are truncated to whole units, so a timestamp of 4.8 is
            // checked as 4.
            int maxDuration = Singleton<ScentPlaybackManager>.Instance.scentTimeline.FindMaxDuration((int) currentScentBlock.GetTimeStamp(), (int) currentScentBlock.GetDuration());
            
            scentDurationSlider.UpdateMaxValue(maxDuration);
            scentCreateButton.DisplayEditMode();
            UpdateInstructionsToEditScents();
            scentRemoveButton.gameObject.SetActive(true);

            scentCreateButton.SetCreateInteractionState(true);
            scentAddInstructionButton.ShowInteraction();
        }

        else
        {
            ResetCreatorPanel();
        }
    }

    public void ResetCreatorPanel()
    {
        // Both the label and the temporary scent data go back to the placeholder name.
        scentSelectionButton.SetScentName("SELECT SCENT");
        tempScentData.ScentName = "SELECT SCENT";
        scentDurationSlider.ValueChangedWithoutNotification(3);
        scentIntensitySlider.ValueChangedWithoutNotification(5);

        // The default duration of 3 is used both for the maximum-duration lookup and for the
        // overlap check below.
        int maxDuration = Singleton<ScentPlaybackManager>.Instance.scentTimeline.FindMaxDuration((int) tempScentData.Timestamp, 3);
        scentDurationSlider.UpdateMaxValue(maxDuration);
        
        scentCreateButton.DisplayCreateMode();
        UpdateInstructionsToAddScents();
        scentRemoveButton.gameObject.SetActive(false);

        scentCreateButton.SetCreateInteractionState(false);

        // If a 3-unit block at the current timestamp would overlap an existing one, the
        // add-instruction button is hidden.
        bool isSpaceOccupied = Singleton<ScentPlaybackManager>.Instance.scentTimeline.CheckOverlapWithoutSettingArray((int)tempScentData.Timestamp, 3);

        if (isSpaceOccupied)
        {
            scentAddInstructionButton.HideInteraction();
        }

        else
        {
            scentAddInstructionButton.ShowInteraction();
        }
    }

    public void UpdateInstructionsToAddScents()
    {
        scentCreatorStateLabel.text = "ADD SCENT";
        scentInstructionButtonStateLabel.text = "+ ADD SCENT";
    }

    public void UpdateInstructionsToEditScents()
    {
        scentCreatorStateLabel.text = "EDIT SCENT";
        scentInstructionButtonStateLabel.text = "+ EDIT SCENT";
    }

    public void ShowCurrentScentName(string scentName)
    {
        scentSelectionButton.SetScentName(scentName);
    }
    
    public void DisplayEditMode()
    {
        scentCreateButton.DisplayEditMode();
    }

    public void DisplayCreateMode()
    {
        scentCreateButton.DisplayCreateMode();
    }

    public void EnableAddButton()
    {
        scentCreateButton.SetCreateInteractionState(true);
    }

    public void ShowModal()
    {
        if (!isModalShowing)
        {
            // rectTransform is set in Start. A call before Start does nothing and leaves the flag
            // false.
            if (rectTransform != null)
            {
                Vector3 offScreenPosition = rectTransform.anchoredPosition3D;

                Vector3 onScreenPosition = offScreenPosition;
                onScreenPosition.y = 0f;

                StartCoroutine(MoveModal(offScreenPosition, onScreenPosition, 0.25f));

                isModalShowing = true;
            }

            
        }
    }

    public void HideModal()
    {
        if (isModalShowing)
        {
            Vector3 onScreenPosition = rectTransform.anchoredPosition3D;

            Vector3 offScreenPosition = onScreenPosition;
            offScreenPosition.y = -Screen.height;

            StartCoroutine(MoveModal(onScreenPosition, offScreenPosition, 0.25f));

            isModalShowing = false;
        }
    }

    IEnumerator MoveModal(Vector3 startLocation, Vector3 endLocation, float duration)
    {
         float elapsedTime = 0;

         // On the last frame, elapsedTime / duration can exceed 1, for example 0.27 / 0.25.
         // Vector3.Lerp clamps t to 1, so the panel ends exactly at endLocation.
         while (elapsedTime < duration)
         {
            elapsedTime += Time.deltaTime;
            var desiredPosition = Vector3.Lerp(startLocation, endLocation, elapsedTime / duration);
            rectTransform.anchoredPosition3D = desiredPosition;
            yield return null;
         }
    }
}
