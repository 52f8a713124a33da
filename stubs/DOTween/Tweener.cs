// Stand-in for DOTween's Tweener (DG.Tweening): one value moved from its start to an end value.
using System;

namespace DG.Tweening
{
    public class Tweener : Tween
    {
        private Action capture;
        private Action<float> set;
        private Action makeFrom;
        private bool fromApplied;

        internal Tweener(float duration, Action capture, Action<float> set, Action makeFrom)
        {
            this.duration = duration;
            this.capture = capture;
            this.set = set;
            this.makeFrom = makeFrom;
            ease = Ease.OutQuad;
        }

        internal static Tweener Create<T>(object target, Func<T> get, Action<T> set, T end, float duration, Func<T, T, float, T> lerp)
        {
            T start = default;
            var tweener = new Tweener(
                duration,
                () => start = get(),
                k => set(lerp(start, end, k)),
                () =>
                {
                    T current = get();
                    start = end;
                    end = current;
                    set(start);
                });
            tweener.target = target;
            DOTween.Add(tweener);
            return tweener;
        }

        internal void ApplyFrom()
        {
            if (fromApplied || started)
            {
                return;
            }

            fromApplied = true;
            makeFrom?.Invoke();
        }

        internal override void OnStart()
        {
            if (!fromApplied)
            {
                capture?.Invoke();
            }
        }

        internal override void Apply(float p)
        {
            set?.Invoke(EaseMath.Evaluate(ease, p));
        }
    }
}
