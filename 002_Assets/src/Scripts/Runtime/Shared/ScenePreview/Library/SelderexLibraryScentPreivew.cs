/*
 * Drives one library row for a saved scent formula. InitializeUserScentPreview stores the title
 * and formula. The add button applies that formula to scent playback, and the preview button plays
 * it through the status handler only while EditableScentManager's shared preview flag is clear.
 */
using DG.Tweening;
using MPUIKIT;
using SELDEREX;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using SELDEREX.OpenVR;
using TMPro;

public class SelderexLibraryScentPreivew : MonoBehaviour
{
    [SerializeField] private UnityEngine.UI.Button previewButton;
    [SerializeField] private UnityEngine.UI.Button addButton;
    [SerializeField] private TMP_Text scentName;
    [SerializeField] private PlaybackStatusUIHandler playbackStatusUIHandler;
    
    private SavedFormula _formula;

    private void OnEnable()
    {
        
        addButton.onClick.AddListener(AddOdor);
        previewButton.onClick.AddListener(PreviewOdor);
    }

    private void OnDisable()
    {
        
        addButton.onClick.RemoveListener(AddOdor);
        previewButton.onClick.RemoveListener(PreviewOdor);
    }

    public void InitializeUserScentPreview(string title, SavedFormula formula)
    {
      
        scentName.text = title;
        _formula = formula;
    }

    public void AddOdor()
    {
        // Uses the formula from the most recent InitializeUserScentPreview call.
        Singleton<ScentPlaybackManager>.Instance.AdjustScentWithFormula(_formula);
    }

    public void PreviewOdor()
    {
        // The flag is set before playback so a second click cannot start an overlapping preview;
        // this class never clears it, so a new preview waits until something else resets the flag.
        if (!Singleton<EditableScentManager>.Instance.isPreviewingScent)
        { 
            
            Singleton<EditableScentManager>.Instance.isPreviewingScent = true;
            playbackStatusUIHandler.PlayScentPreview(_formula);
        }
    }


}
