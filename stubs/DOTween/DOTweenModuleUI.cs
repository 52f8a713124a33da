// Stand-in for DOTween's UI module (DG.Tweening.DOTweenModuleUI): tweens on CanvasGroup, Image and RectTransform.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            return Tweener.Create(target, () => target.alpha, v => target.alpha = v, endValue, duration, LerpFloat);
        }

        public static Tweener DOColor(this Image target, Color endValue, float duration)
        {
            return Tweener.Create(
                target,
                () => target.color,
                v => target.color = v,
                endValue,
                duration,
                (a, b, k) => new Color(a.r + (b.r - a.r) * k, a.g + (b.g - a.g) * k, a.b + (b.b - a.b) * k, a.a + (b.a - a.a) * k));
        }

        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
        {
            return Tweener.Create(target, () => target.fillAmount, v => target.fillAmount = v, Mathf.Clamp01(endValue), duration, LerpFloat);
        }

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return Tweener.Create(
                target,
                () => target.anchoredPosition.x,
                v => target.anchoredPosition = new Vector2(snapping ? Mathf.Round(v) : v, target.anchoredPosition.y),
                endValue,
                duration,
                LerpFloat);
        }

        public static Tweener DOAnchorPosY(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return Tweener.Create(
                target,
                () => target.anchoredPosition.y,
                v => target.anchoredPosition = new Vector2(target.anchoredPosition.x, snapping ? Mathf.Round(v) : v),
                endValue,
                duration,
                LerpFloat);
        }

        private static float LerpFloat(float a, float b, float k)
        {
            return a + (b - a) * k;
        }
    }
}
