/*
 * Switches between two tabs. Clicking a tab's button shows its content, colors its label active
 * and grows its underlay to full width over 0.15 seconds with DOTween, while the other tab's
 * content is hidden, its label dimmed and its underlay collapsed. Both handlers do nothing while
 * the app state machine reports Locked. Listeners are added in OnEnable and removed in OnDisable,
 * so re-enabling does not stack them.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class TwoToggleElementController : MonoBehaviour
{
    [SerializeField]
    private TMP_Text toggleOneText;
    [SerializeField]
    private TMP_Text toggleTwoText;
    [SerializeField]
    private Button toggleOneButton;
    [SerializeField]
    private Button toggleTwoButton;
    [SerializeField]
    private Color activeColor;
    [SerializeField]
    private Color disabledColor;
    [SerializeField]
    private GameObject underlayOne;
    [SerializeField]
    private GameObject underlayTwo;
    [SerializeField]
    private GameObject toggleOneContent;
    [SerializeField]
    private GameObject toggleTwoContent;
    void OnEnable()
    {
        toggleOneButton.onClick.AddListener(SetToggleOneActive);
        toggleTwoButton.onClick.AddListener(SetToggleTwoActive);
    }

    void OnDisable()
    {
        toggleOneButton.onClick.RemoveListener(SetToggleOneActive);
        toggleTwoButton.onClick.RemoveListener(SetToggleTwoActive);
    }
    void SetToggleOneActive()
    {
        // Prevent switching if app is locked
        if (Singleton<AppManager>.Instance.appStateMachine.lockState == LockState.Locked)
            return;
        
        underlayOne.transform.DOScale(new Vector2(1f, 1f), 0.15f);

        toggleOneContent.SetActive(true);
        
        toggleOneText.color = activeColor;
        toggleOneText.fontStyle = FontStyles.Bold;
        toggleOneText.fontStyle = FontStyles.UpperCase;
        
        toggleTwoText.color = disabledColor;
        toggleTwoText.fontStyle = FontStyles.Normal;
        toggleTwoText.fontStyle = FontStyles.UpperCase;
        
        toggleTwoContent.SetActive(false);
        // Scaling x to 0 with y kept at 1 collapses the other underlay horizontally over the same
        // 0.15 seconds.
        underlayTwo.transform.DOScale(new Vector2(0, 1f), 0.15f);
    }
    
    void SetToggleTwoActive()
    {
        // Prevent switching if app is locked
        if (Singleton<AppManager>.Instance.appStateMachine.lockState == LockState.Locked)
            return;
        
        underlayTwo.transform.DOScale(new Vector2(1f, 1f), 0.15f);
        
        toggleTwoContent.SetActive(true);
        
        toggleTwoText.color = activeColor;
        toggleTwoText.fontStyle = FontStyles.Bold;
        toggleTwoText.fontStyle = FontStyles.UpperCase;
        
        toggleOneText.color = disabledColor;
        toggleOneText.fontStyle = FontStyles.Normal;
        toggleOneText.fontStyle = FontStyles.UpperCase;
        
        toggleOneContent.SetActive(false);
        // Mirrors the collapse in SetToggleOneActive, so exactly one underlay is left at full
        // width after each switch.
        underlayOne.transform.DOScale(new Vector2(0, 1f), 0.15f);
    }
}
