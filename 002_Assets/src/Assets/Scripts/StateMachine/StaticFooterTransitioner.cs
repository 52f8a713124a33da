/*
 * Slides this footer down out of view by the panel's height, or back to zero, using 0.08-second
 * DOTween moves. The height is read once in Awake, so a later panel resize does not change the
 * exit distance.
 */
using DG.Tweening;
using UnityEngine;

public class StaticFooterTransitioner : MonoBehaviour
{
    private RectTransform _rectTransform;
    [SerializeField] private RectTransform panelRect;
    [SerializeField] private RectTransform shadowRect;
    private float _rectHeight;

    private void Awake() {
        _rectTransform = GetComponent<RectTransform>();
        _rectHeight = this.panelRect.rect.height;
    }

    public void TransitionFooterExit() {
        _rectTransform.DOAnchorPosY(-_rectHeight,0.08f);
    }

    public void TransitionFooterEnter() {
        _rectTransform.DOAnchorPosY(0,0.08f);
    }
}
