/*
 * Animates the z rotation of a target graphic, either interpolating toward a target angle or, when
 * the looped animation is enabled and the target is ±360, spinning by a fixed step each frame.
 */
using FenmeFen.Singleton;
using UnityEngine;

namespace FenmeFen.DAB
{
    [AddComponentMenu("UI/RotationAnimator (DAB)", 32)]
    internal class RotationAnimator : BasePropertyAnimator<float>
    {
        private float _currentRotation;
        private float _rotationSpeed;
        private float _direction;
        private float _rotationDelta;

        protected override void ApplyValue(float curveValue, float from, float to)
        {
            // The looped spin ignores curveValue and turns at 360/Duration degrees per second;
            // with Duration 2 and a 0.02 s frame the step is 3.6 degrees, applied as −3.6 when to
            // is +360.
            if (_animations.Looped.Enabled == true && Mathf.Abs(to) == 360)
            {
                _currentRotation = _targetGraphic.rectTransform.localEulerAngles.z;
                _rotationSpeed = 360 / _targetAnimation.Duration;
                _direction = to > 0 ? -1 : 1;
                _rotationDelta = _direction * _rotationSpeed * Time.deltaTime;
                _targetGraphic.rectTransform.localEulerAngles = new Vector3(0, 0, _currentRotation + _rotationDelta);
            }
            else
            {
                // The target is negated, matching the looped branch, where a positive target turns
                // toward negative z.
                _targetGraphic.rectTransform.localEulerAngles = new Vector3(0, 0, Mathf.LerpUnclamped(from, -to, curveValue));
            }
        }

        protected override void SetIdleValue()
        {
            _idleValue = _targetGraphic.rectTransform.localEulerAngles.z;
        }

        protected override void OnStartAnimation()
        {

        }

        private void Reset()
        {
            _properties = SingletonScriptableObject<DabConfig>.Instance.DefaulRotationProps;
            _animations = SingletonScriptableObject<DabConfig>.Instance.DefaultEventAnimations;
        }
    }
}
