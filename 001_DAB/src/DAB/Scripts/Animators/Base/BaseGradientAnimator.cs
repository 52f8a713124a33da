using FenmeFen.Extensions;
using UnityEngine;

namespace FenmeFen.DAB
{
    /// <summary>
    /// An abstract animator class designed to animate gradients.
    /// Add this component to a GameObject to enable gradient-based animations.
    /// </summary>
    public abstract class BaseGradientAnimator : BasePropertyAnimator<AnimatedGradient>
    {
        float _currentRotation;
        /// <summary>
        /// Rotation speed in degrees per second when animating with a 360° loop
        /// </summary>
        float _rotationSpeed;
        /// <summary>
        /// Rotation direction for looped gradient animation (1 - clockwise, -1 - counter-clockwise).
        /// </summary>
        float _direction;
        /// <summary>
        /// Calculated rotation delta for the current frame of looped gradient animation.
        /// </summary>
        float _rotationDelta;

        /// <summary>
        /// Abstract method to set the gradient.
        /// Must be implemented in derived classes.
        /// </summary>
        /// <param name="gradient">New gradient</param>
        /// <param name="angle">Angle for the gradient</param>
        protected abstract void SetGradient(Gradient gradient, float angle);

        /// <summary>
        /// Abstract method to get the current gradient and its angle.
        /// Must be implemented in derived classes.
        /// </summary>
        /// <returns></returns>
        protected abstract AnimatedGradient GetCurrentAnimatedGradient();

        /// <summary>
        /// Set a default value for the animation
        /// </summary>
        protected override void SetIdleValue()
        {
            AnimatedGradient gradientData = GetCurrentAnimatedGradient();
            _idleValue = gradientData;
        }

        /// <summary>
        /// Apply an interpolated value based on the animation curve value.
        /// </summary>
        /// <param name="curveValue"></param>
        /// <param name="from"></param>
        /// <param name="to"></param>
        protected override void ApplyValue(float curveValue, AnimatedGradient from, AnimatedGradient to)
        {
            // A missing gradient on either side leaves the graphic unchanged for this frame.
            if (from.Gradient == null || to.Gradient == null)
                return;

            // Keys are paired by index below, so both gradients need the same number of color and
            // alpha keys. On a mismatch the error is logged every frame and nothing is applied.
            if (!AreGradientsCompatible(from.Gradient, to.Gradient))
            {
                Debug.LogError(DabLocKey.log_gradient_key_mismatch.Localize());
                return;
            }

            Gradient newGradient = new Gradient();

            GradientColorKey[] colorKeys = new GradientColorKey[from.Gradient.colorKeys.Length];
            for (int i = 0; i < from.Gradient.colorKeys.Length; i++)
            {
                Color interpolatedColor = Color.Lerp(from.Gradient.colorKeys[i].color, to.Gradient.colorKeys[i].color, curveValue);
                // Key times are interpolated as well, so keys slide along the gradient during the
                // animation. Color.Lerp and Mathf.Lerp clamp to 0..1, so overshooting curves do
                // not overshoot the gradient.
                float interpolatedTime = Mathf.Lerp(from.Gradient.colorKeys[i].time, to.Gradient.colorKeys[i].time, curveValue);
                colorKeys[i] = new GradientColorKey(interpolatedColor, interpolatedTime);
            }

            GradientAlphaKey[] alphaKeys = new GradientAlphaKey[from.Gradient.alphaKeys.Length];
            for (int i = 0; i < from.Gradient.alphaKeys.Length; i++)
            {
                float interpolatedAlpha = Mathf.Lerp(from.Gradient.alphaKeys[i].alpha, to.Gradient.alphaKeys[i].alpha, curveValue);
                float interpolatedTime = Mathf.Lerp(from.Gradient.alphaKeys[i].time, to.Gradient.alphaKeys[i].time, curveValue);
                alphaKeys[i] = new GradientAlphaKey(interpolatedAlpha, interpolatedTime);
            }

            newGradient.SetKeys(colorKeys, alphaKeys);

            float interpolatedAngle = ApplyRotation(curveValue, from.Angle, to.Angle);

            SetGradient(newGradient, interpolatedAngle);
        }
        /// <summary>
        /// Apply rotation
        /// </summary>
        /// <param name="curveValue"></param>
        /// <param name="fromAngle"></param>
        /// <param name="toAngle"></param>
        /// <returns></returns>
        private float ApplyRotation(float curveValue, float fromAngle, float toAngle)
        {
            // A looped animation whose target angle is ±360 spins continuously. It ignores
            // curveValue and advances from the current angle by speed × deltaTime. For example, a
            // 2 s duration gives 180°/s, which is about 3° per frame at 60 fps.
            if (_animations.Looped.Enabled && Mathf.Abs(toAngle) == 360f)
            {
                float currentAngle = this.GetCurrentAnimatedGradient().Angle;

                _rotationSpeed = 360f / _targetAnimation.Duration;
                _direction = toAngle > 0 ? 1 : -1;
                _rotationDelta = _direction * _rotationSpeed * Time.deltaTime;

                // C# % keeps the sign of the left operand, so counter-clockwise spins produce
                // angles in (-360, 0].
                return (currentAngle + _rotationDelta) % 360f;
            }

            // A non-looped 0→360 tween ends at 360 % 360 = 0. This looks the same as 360 but is
            // stored as 0.
            return Mathf.Lerp(fromAngle, toAngle, curveValue) % 360f;
        }

        /// <summary>
        /// Checks if two gradients are compatible for interpolation.
        /// </summary>
        /// <param name="a">The first gradient to compare.</param>
        /// <param name="b">The second gradient to compare.</param>
        /// <returns>True if the gradients have the same number of color and alpha keys; otherwise, false.</returns>
        protected bool AreGradientsCompatible(Gradient a, Gradient b)
        {
            if (a == null || b == null)
                return false;

            // Only key counts are compared, not key times or colors.
            return a.colorKeys.Length == b.colorKeys.Length && a.alphaKeys.Length == b.alphaKeys.Length;
        }
    }
}
