// Stand-in for DOTween's ShortcutExtensions (DG.Tweening): tweens on a Transform.
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return DOScale(target, new Vector3(endValue, endValue, endValue), duration);
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return Tweener.Create(target, () => target.localScale, v => target.localScale = v, endValue, duration, LerpVector);
        }

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            return Tweener.Create(
                target,
                () => target.eulerAngles,
                v => target.eulerAngles = v,
                endValue,
                duration,
                (a, b, k) => mode == RotateMode.Fast
                    ? new Vector3(Mathf.LerpAngle(a.x, b.x, k), Mathf.LerpAngle(a.y, b.y, k), Mathf.LerpAngle(a.z, b.z, k))
                    : LerpVector(a, b, k));
        }

        // Shakes the local position by random offsets that fade out, then puts it back.
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f)
        {
            // A new random x and y offset is drawn every frame. DOTween's shake instead moves
            // through a set number of points given by its vibrato argument.
            Tweener tween = Tweener.Create(
                target,
                () => target.localPosition,
                v => target.localPosition = v,
                Vector3.zero,
                duration,
                (origin, unused, k) => k >= 1f
                    ? origin
                    : origin + new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), 0f) * (strength * (1f - k)));
            tween.ease = Ease.Linear;
            return tween;
        }

        internal static Vector3 LerpVector(Vector3 a, Vector3 b, float k)
        {
            return new Vector3(a.x + (b.x - a.x) * k, a.y + (b.y - a.y) * k, a.z + (b.z - a.z) * k);
        }
    }
}
