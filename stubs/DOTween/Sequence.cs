// Stand-in for DOTween's Sequence (DG.Tweening): tweens placed one after another or side by side on one timeline.
using System.Collections.Generic;

namespace DG.Tweening
{
    public sealed class Sequence : Tween
    {
        private readonly List<(Tween tween, float start)> items = new List<(Tween, float)>();
        private float lastStart;

        internal Sequence()
        {
            ease = Ease.Linear;
        }

        /// <summary>
        /// Only Append and Join place tweens in this stub. DOTween's Sequence also offers Insert,
        /// Prepend, AppendInterval and AppendCallback.
        /// </summary>
        public Sequence Append(Tween tween)
        {
            lastStart = duration;
            Place(tween, duration);
            return this;
        }

        public Sequence Join(Tween tween)
        {
            Place(tween, lastStart);
            return this;
        }

        private void Place(Tween tween, float start)
        {
            if (tween == null)
            {
                return;
            }

            tween.owner = this;
            items.Add((tween, start));
            float end = start + tween.FullDuration;
            if (end > duration)
            {
                duration = end;
            }
        }

        internal override void OnStart()
        {
        }

        internal override void Apply(float p)
        {
            float time = EaseMath.Evaluate(ease, p) * duration;
            foreach (var (tween, start) in items.ToArray())
            {
                if (!tween.active || time < start)
                {
                    continue;
                }

                if (tween.Goto(time - start))
                {
                    tween.Finish();
                }
            }
        }
    }
}
