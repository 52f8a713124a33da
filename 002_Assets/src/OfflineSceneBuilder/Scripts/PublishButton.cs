/*
 * Publishes the previewed scene once when its button is clicked. It marks the scene's OMD as
 * published in saved data, rebuilds the explore view and flags new content as pending in the app
 * state machine. It then greys out and disables both the publish and edit buttons.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class PublishButton : MonoBehaviour
{
    [SerializeField] private ScenePreview preview;
    [SerializeField] private TMP_Text buttonText;
    [SerializeField] private TMP_Text editText;
    [SerializeField] private Button editButton;
    [SerializeField] private Image publishSprite;
    [SerializeField] private Image editSprite;
    [SerializeField] private Button publishButton;
    [SerializeField] private Color inactiveColor;

    /// <summary>
    /// Blocks a second publish; only PublishOMD sets it, and nothing here clears it.
    /// </summary>
    private bool isPublished;
    
    void Awake()
    {
        // The serialized publishButton reference is replaced by the Button on this object.
        publishButton = this.GetComponent<Button>();
    }
    
    void OnEnable()
    {
        publishButton.onClick.AddListener(PublishOMD);
    }

    void OnDisable()
    {
        publishButton.onClick.RemoveListener(PublishOMD);
    }

    void PublishOMD()
    {
        if (isPublished == false)
        {
            Singleton<SavedDataManager>.Instance.SetScenePublished(preview.SceneOmd);
            Singleton<UIManager>.Instance.ReinitalizeExplore();
            isPublished = true;
            Singleton<AppManager>.Instance.appStateMachine.contentState = ContentState.NewContentPending;
            SetPublishedVisuals();
        }
    }

    /// <summary>
    /// Public so other code can show the published look without publishing again.
    /// </summary>
    public void SetPublishedVisuals()
    {
        buttonText.text = "PUBLISHED";
        editText.color = inactiveColor;
        buttonText.color = inactiveColor;
        publishSprite.color = inactiveColor;
        editSprite.color = inactiveColor;
        editButton.interactable = false;
        publishButton.interactable = false;
    }
}
