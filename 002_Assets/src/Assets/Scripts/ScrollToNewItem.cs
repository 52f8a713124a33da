/*
 * On enable, jumps the scroll target to a fixed position when new content is pending. It then
 * resets the flag, so the jump happens only once for each pending notice.
 */
using SELDEREX;
using UnityEngine;

public class ScrollToNewItem : MonoBehaviour
{
    [SerializeField] private RectTransform scrollTarget;

    private int childCount;
    
    private void OnEnable() {
        if (AppManager.Instance.appStateMachine.contentState == ContentState.NewContentPending) {
            scrollTarget.anchoredPosition = new Vector2(0,13437.23f);
            AppManager.Instance.appStateMachine.contentState = ContentState.NothingNew;
        }
    }
}
