/*
 * Drives a gradient component, found by a type-name string, through reflection. Awake resolves the
 * type and its LinearGradient and Angle properties into static fields shared by all instances. The
 * gradient accessors then find the component on the target graphic, cache it, and read or write
 * those two properties for the base gradient animator.
 */
using FenmeFen.Singleton;
using System;
using System.Reflection;
using UnityEngine;

namespace FenmeFen.DAB
{
    [AddComponentMenu("UI/UIGradientAnimator (DAB)", 32)]
    internal class UIGradientAnimator : BaseGradientAnimator
    {
        /// <summary>
        /// Static, so the lookup by name runs once, while later Awake calls reuse the type and
        /// refresh the two property handles.
        /// </summary>
        private static Type _uiGradientType; // type
        private static PropertyInfo _linearGradientProperty;
        private static PropertyInfo _angleProperty;
        private Component _cachedComponent;

        private void Awake()
        {
            if (_uiGradientType == null)
            {
                _uiGradientType = Type.GetType("JoshH.UI.UIGradient");
            }

            if (_uiGradientType != null)
            {
                _linearGradientProperty = _uiGradientType.GetProperty("LinearGradient");
                _angleProperty = _uiGradientType.GetProperty("Angle");
            }
            else
            {
                Debug.LogError(DabLocKey.log_uigradient_type_not_found.Localize());
            }
        }

        private Component GetCachedComponent()
        {
            // A null cache retries the lookup on every call, so a missing component logs an error
            // each time the gradient is read or written.
            if (_cachedComponent == null)
            {
                _cachedComponent = _targetGraphic.GetComponent(_uiGradientType);

                if (_cachedComponent == null)
                {
                    Debug.LogError(DabLocKey.log_uigradient_component_missing.Localize(_targetGraphic.name));
                }
            }
            return _cachedComponent;
        }

        protected override void SetGradient(Gradient gradient, float angle)
        {
            var comp = GetCachedComponent();

            if (comp != null)
            {
                _linearGradientProperty.SetValue(comp, gradient, null);
                _angleProperty.SetValue(comp, angle, null);
            }
        }

        protected override AnimatedGradient GetCurrentAnimatedGradient()
        {
            var comp = GetCachedComponent();

            if (comp != null)
            {
                var gradientObj = _linearGradientProperty.GetValue(comp, null);
                var angleObj = _angleProperty.GetValue(comp, null);

                var gradient = gradientObj as Gradient;
                // A non-float angle value becomes 0, while a float such as 45 is kept as 45.
                var angle = angleObj is float ? (float)angleObj : 0f;

                return new AnimatedGradient(gradient, angle);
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
