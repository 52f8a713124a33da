/*
 * Represents one saved scent in the user's scent list. InitializeUserPreviewScent stores its title
 * and formula, and the buttons wired in OnEnable then share, edit, preview or apply that same
 * formula through shared singletons. Preview is gated by the isPreviewingScent flag on
 * EditableScentManager, which UserScentLibraryPreview also checks, so no new preview starts from
 * either row while the flag is set.
 */
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MyScentPreview : MonoBehaviour
{
    [SerializeField] private TMP_Text scentName;
    [SerializeField] private Button shareButton;
    [SerializeField] private Button openScentButton;
    [SerializeField] private Button previewScentButton;
    [SerializeField] private PlaybackStatusUIHandler previewStatusIconHandler;
    [SerializeField] private ImportCSV csvHandler;

    #region Private Vars

    private SavedFormula _formula;
    private bool isPlaying = false;

    #endregion

    /// <summary>
    /// Listeners are added on enable and removed on disable, so turning the object off and on again
    /// never attaches a second copy of any handler.
    /// </summary>
    private void OnEnable() {
        previewStatusIconHandler.ShowPlayIconInSeconds();
        openScentButton.onClick.AddListener(EditCurrentScent);
        shareButton.onClick.AddListener(ShareScent);
        previewScentButton.onClick.AddListener(PreviewScent);
    }

    private void OnDisable() {
        openScentButton.onClick.RemoveListener(EditCurrentScent);
        shareButton.onClick.RemoveListener(ShareScent);
        previewScentButton.onClick.RemoveListener(PreviewScent);
    }

    /// <summary>
    /// Must be called before any button is used, because every handler passes _formula on and the
    /// field stays null until it is set here.
    /// </summary>
    public void InitializeUserPreviewScent(string title, SavedFormula formula) {
        scentName.text = title;
        _formula = formula;
    }
    
    private void ShareScent() {
        csvHandler.OnExportBtnClicked(_formula);
    }

    private void EditCurrentScent() {
        EditableScentManager.Instance.isEditingExistingScent = true;
        EditableScentManager.Instance.EditExistingScent(_formula);
        UIManager.Instance.ScentEditorDelete.SetActive(true);
        UIManager.Instance.ScentEditorSpacer.SetActive(false);
    }

    public void AddOdor() {
        ScentPlaybackManager.Instance.AdjustScentWithFormula(_formula);
    }
    
    private void PreviewScent() {
        if (!EditableScentManager.Instance.isPreviewingScent) {
            EditableScentManager.Instance.isPreviewingScent = true;
            previewStatusIconHandler.PlayScentPreview(_formula);
        }
    }
}
