using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Cancel button of the timeline header: with pending changes it asks before discarding them; with none there is nothing to discard.
public class TimelineCancelButton : MonoBehaviour
{
    [SerializeField] private TMP_Text cancelText;
    [SerializeField] private Color discardColor;
    [SerializeField] private Color idleColor;

    private bool possibleDiscard;

    private void Start()
    {
        GetComponent<Button>().onClick.AddListener(OnClicked);
    }

    public void SetPossibleDiscard(bool condition)
    {
        possibleDiscard = condition;
        cancelText.color = condition ? discardColor : idleColor;
    }

    private void OnClicked()
    {
        if (possibleDiscard)
        {
            Singleton<UIManager>.Instance.SetDiscardScenePopUpActive(true);
        }
    }
}
