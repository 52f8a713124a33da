// Stand-in for DOTween's TweenSettingsExtensions (DG.Tweening): the chained settings of a tween.
namespace DG.Tweening
{
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T tween, Ease ease) where T : Tween
        {
            tween.ease = ease == Ease.Unset ? Ease.OutQuad : ease;
            return tween;
        }

        // The tween runs from the given value to the current one; the given value applies at once.
        public static T From<T>(this T tween) where T : Tweener
        {
            tween.ApplyFrom();
            return tween;
        }

        public static T SetLoops<T>(this T tween, int loops) where T : Tween
        {
            tween.loops = loops < 0 ? -1 : loops == 0 ? 1 : loops;
            return tween;
        }

        public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween
        {
            tween.onComplete = action;
            return tween;
        }
    }
}
