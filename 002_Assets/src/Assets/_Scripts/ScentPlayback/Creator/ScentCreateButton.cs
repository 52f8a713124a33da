using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The scent creator's main button: "CREATE" puts the scent on the timeline, "DONE" closes the editing of a block.
public class ScentCreateButton : MonoBehaviour
{
    [SerializeField] private Button button;
    [SerializeField] private TMP_Text label;

    private bool isEditMode;

    private void Start()
    {
        button.onClick.AddListener(OnClicked);
    }

    private void OnClicked()
    {
        if (isEditMode)
        {
            Singleton<ScentPlaybackManager>.Instance.HideModal();
        }
        else
        {
            Singleton<ScentPlaybackManager>.Instance.CreateScentOnTimeline();
        }
    }

    public void DisplayEditMode()
    {
        isEditMode = true;
        label.text = "DONE";
    }

    public void DisplayCreateMode()
    {
        isEditMode = false;
        label.text = "CREATE";
    }

    public void SetCreateInteractionState(bool condition)
    {
        button.interactable = condition;
    }
}
