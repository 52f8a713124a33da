// Stand-in for DOTween's DOVirtual (DG.Tweening): a callback run after a delay.
namespace DG.Tweening
{
    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            var tween = new Tweener(delay, null, null, null) { unscaledTime = ignoreTimeScale };
            tween.onComplete = callback;
            DOTween.Add(tween);
            return tween;
        }
    }
}
