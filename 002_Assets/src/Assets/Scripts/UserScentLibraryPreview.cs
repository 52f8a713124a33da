/*
 * Represents one scent in the user library, with buttons to preview, add, edit and delete its
 * formula, wired in OnEnable and unwired in OnDisable. InitializeUserScentPreview supplies the
 * title and the formula that every handler uses. SetEditActive swaps the preview button for the
 * delete button. Deleting only records the formula as pending and opens the discard prompt through
 * the shared managers.
 */
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class UserScentLibraryPreview : MonoBehaviour
{
    [SerializeField] private Button previewButton;
    [SerializeField] private Button deleteButton;
    [SerializeField] private Button addButton;
    [SerializeField] private Button editButton;
    [SerializeField] private TMP_Text scentName;
    [SerializeField] private PlaybackStatusUIHandler playbackStatusUIHandler;
    
    private SavedFormula _formula;
    
    private void OnEnable() {
        addButton.onClick.AddListener(AddOdor);
        editButton.onClick.AddListener(EditCurrentScent);
        deleteButton.onClick.AddListener(DeleteScent);
        previewButton.onClick.AddListener(PreviewOdor);
        playbackStatusUIHandler.ShowPlayIconInSeconds();
    }

    private void OnDisable() {
        addButton.onClick.RemoveListener(AddOdor);
        editButton.onClick.RemoveListener(EditCurrentScent);
        deleteButton.onClick.RemoveListener(DeleteScent);
        previewButton.onClick.RemoveListener(PreviewOdor);
    }

    /// <summary>
    /// Does nothing when previewButton is unassigned, leaving both buttons as they were.
    /// </summary>
    public void SetEditActive(bool condition) {
        if (condition && previewButton != null) {
            previewButton.gameObject.SetActive(false);
            deleteButton.gameObject.SetActive(true);
        } else if(previewButton != null) {
            previewButton.gameObject.SetActive(true);
            deleteButton.gameObject.SetActive(false);
        }
    }

    private void DeleteScent() {
        UIManager.Instance.SetDiscardScentActive(true);
        SavedDataManager.Instance.SetPendingScentToDelete(_formula);
    }

    public void InitializeUserScentPreview(string title, SavedFormula formula) {
        scentName.text = title;
        _formula = formula;
    }

    private void EditCurrentScent() {
        EditableScentManager.Instance.isEditingExistingScent = true;
        EditableScentManager.Instance.EditExistingScent(_formula);
    }

    public void AddOdor() {
        ScentPlaybackManager.Instance.AdjustScentWithFormula(_formula);
    }

    /// <summary>
    /// The shared isPreviewingScent flag is set before playback starts, so further clicks here or
    /// on a MyScentPreview row are ignored while the flag stays true.
    /// </summary>
    public void PreviewOdor() {
        if (!EditableScentManager.Instance.isPreviewingScent) {
            EditableScentManager.Instance.isPreviewingScent = true;
            playbackStatusUIHandler.PlayScentPreview(_formula);
        }
    }
}
