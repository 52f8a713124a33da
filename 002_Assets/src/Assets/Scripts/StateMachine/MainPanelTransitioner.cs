using UnityEngine;

// A home panel that the app brings forward (AppStateMachine.currentHomePanel).
public class MainPanelTransitioner : MonoBehaviour
{
    public void AnimateForward()
    {
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        Singleton<AppManager>.Instance.appStateMachine.currentHomePanel = this;
    }
}
