using UnityEngine;
using UnityEngine.UI;

// "+ ADD SCENT" / "+ EDIT SCENT" under the playhead: opens the scent creator where there is room.
public class ScentAddInstructionButton : MonoBehaviour
{
    [SerializeField] private Button button;

    private void Start()
    {
        button.onClick.AddListener(Singleton<ScentPlaybackManager>.Instance.ShowModal);
    }

    public void ShowInteraction()
    {
        button.interactable = true;
    }

    public void HideInteraction()
    {
        button.interactable = false;
    }
}
