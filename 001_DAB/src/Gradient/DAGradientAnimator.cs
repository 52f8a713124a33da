/*
 * Drives a DAGradient component on the target graphic by writing and reading its gradient and
 * angle for the base gradient animator, and takes its default settings from the shared DAB config
 * on Reset.
 */
using FenmeFen.Singleton;
using UnityEngine;

namespace FenmeFen.DAB
{
    [AddComponentMenu("UI/GradientAnimator (DAB)", 32)]
    internal class DAGradientAnimator : BaseGradientAnimator
    {
        protected override void SetGradient(Gradient gradient, float angle)
        {
            // Looked up on every call; without a DAGradient component the write is silently
            // skipped.
            var daGradient = _targetGraphic.GetComponent<FenmeFen.DAG.DAGradient>();

            if (daGradient != null)
            {
                daGradient.Gradient = gradient;
                daGradient.Angle = angle;
            }
        }

        protected override AnimatedGradient GetCurrentAnimatedGradient()
        {
            var daGradient = _targetGraphic.GetComponent<FenmeFen.DAG.DAGradient>();

            if (daGradient != null)
            {
                return new AnimatedGradient(daGradient.Gradient, daGradient.Angle);
            }
            // The default value has a null gradient and an angle of 0.
            return default;
        }

        protected override void OnStartAnimation()
        {

        }

        private void Reset()
        {
            _properties = SingletonScriptableObject<DabConfig>.Instance.DefaultGradientProps;
            _animations = SingletonScriptableObject<DabConfig>.Instance.DefaultEventAnimations;
        }
    }
}
