// Stand-in for DOTween's Tween (DG.Tweening): the base of tweens and sequences, moved through time by DOTween's runner.
using System;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public abstract class Tween
    {
        internal float duration;
        internal int loops = 1;
        internal Ease ease;
        internal float elapsed;
        internal bool started;
        internal bool active = true;
        internal bool completed;
        internal bool unscaledTime;
        internal Sequence owner;
        internal object target;
        internal TweenCallback onComplete;

        internal float FullDuration => loops < 0 ? float.PositiveInfinity : duration * loops;

        public void Kill(bool complete = false)
        {
            if (!active)
            {
                return;
            }

            if (complete && !completed)
            {
                if (!started)
                {
                    started = true;
                    OnStart();
                }

                Apply(1f);
                Finish();
            }

            active = false;
        }

        // Moves the tween to time t from its start; true once it has reached its end.
        internal bool Goto(float t)
        {
            if (!started)
            {
                started = true;
                OnStart();
            }

            if (t >= FullDuration || duration <= 0f)
            {
                Apply(1f);
                return true;
            }

            float inLoop = t - (float)Math.Floor(t / duration) * duration;
            Apply(inLoop / duration);
            return false;
        }

        internal void Finish()
        {
            if (completed)
            {
                return;
            }

            completed = true;
            onComplete?.Invoke();
        }

        internal abstract void OnStart();

        // Applies the tween at linear progress p (0..1) of one loop.
        internal abstract void Apply(float p);
    }
}
