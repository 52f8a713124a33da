// Stand-in for DOTween's DOTween class (DG.Tweening): makes sequences, kills tweens, and keeps the running tweens for its runner.
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public static class DOTween
    {
        private static readonly List<Tween> running = new List<Tween>();
        private static DOTweenRunner runner;

        public static Sequence Sequence()
        {
            var sequence = new Sequence();
            Add(sequence);
            return sequence;
        }

        public static int KillAll(bool complete = false)
        {
            Tween[] all = running.ToArray();
            running.Clear();
            int killed = 0;
            foreach (Tween tween in all)
            {
                if (tween.active)
                {
                    tween.Kill(complete);
                    killed++;
                }
            }

            return killed;
        }

        internal static void Add(Tween tween)
        {
            if (runner == null)
            {
                running.Clear();
                var holder = new GameObject("[DOTween]");
                Object.DontDestroyOnLoad(holder);
                runner = holder.AddComponent<DOTweenRunner>();
            }

            running.Add(tween);
        }

        // Moves every running tween on by one frame; called by the runner's Update.
        internal static void Tick(float deltaTime, float unscaledDeltaTime)
        {
            foreach (Tween tween in running.ToArray())
            {
                if (tween.owner != null || !tween.active)
                {
                    running.Remove(tween);
                    continue;
                }

                if (tween.target is Object unityObject && unityObject == null)
                {
                    tween.active = false;
                    running.Remove(tween);
                    continue;
                }

                // Time only advances by the frame's scaled or unscaled delta. DOTween.timeScale
                // and a tween's own timeScale, which scale it in DOTween, have no counterpart
                // here.
                tween.elapsed += tween.unscaledTime ? unscaledDeltaTime : deltaTime;
                bool done;
                try
                {
                    done = tween.Goto(tween.elapsed);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("DOTween: tween killed after an error: " + e.Message);
                    tween.active = false;
                    running.Remove(tween);
                    continue;
                }

                if (done)
                {
                    running.Remove(tween);
                    tween.Finish();
                    tween.active = false;
                }
            }
        }
    }
}
