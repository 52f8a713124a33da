/*
 * Animates a target graphic's anchored position between two Vector2 values, records the current
 * position as the idle value, and takes its default settings from the shared config on Reset.
 */
using FenmeFen.Singleton;
using UnityEngine;

namespace FenmeFen.DAB
{
    [AddComponentMenu("UI/PositionAnimator (DAB)", 32)]
    public class PositionAnimator : BasePropertyAnimator<Vector2>
    {
        protected override void ApplyValue(float curveValue, Vector2 from, Vector2 to)
        {
            // Unclamped, so curve values past 1 overshoot: from (0,0) to (10,0) at 1.2 gives
            // (12,0).
            _targetGraphic.rectTransform.anchoredPosition = Vector2.LerpUnclamped(from, to, curveValue);
        }

        protected override void SetIdleValue()
        {
            _idleValue = _targetGraphic.rectTransform.anchoredPosition;
        }

        protected override void OnStartAnimation()
        {

        }

        private void Reset()
        {
            _properties = SingletonScriptableObject<DabConfig>.Instance.DefaultPositionProps;
            _animations = SingletonScriptableObject<DabConfig>.Instance.DefaultEventAnimations;
        }
    }
}
