/*
 * Animates a target graphic's local scale between two Vector2 values, uses the current scale as
 * the idle value, and takes its default settings from the shared config on Reset.
 */
using FenmeFen.Singleton;
using UnityEngine;

namespace FenmeFen.DAB
{
    [AddComponentMenu("UI/ScaleAnimator (DAB)", 32)]
    public class ScaleAnimator : BasePropertyAnimator<Vector2>
    {
        protected override void ApplyValue(float curveValue, Vector2 from, Vector2 to)
        {
            // Unclamped: from (1,1) to (1.2,1.2) at curve 0.5 gives (1.1,1.1), and curve values
            // above 1 overshoot.
            _targetGraphic.rectTransform.localScale = Vector2.LerpUnclamped(from, to, curveValue);
        }

        protected override void SetIdleValue()
        {
            _idleValue = _targetGraphic.rectTransform.localScale;
        }

        protected override void OnStartAnimation()
        {

        }

        private void Reset()
        {
            _properties = SingletonScriptableObject<DabConfig>.Instance.DefaultScaleProps;
            _animations = SingletonScriptableObject<DabConfig>.Instance.DefaultEventAnimations;
        }
    }
}
