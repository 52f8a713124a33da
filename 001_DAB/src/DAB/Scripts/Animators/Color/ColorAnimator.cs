using UnityEngine;

namespace FenmeFen.DAB
{
	/// <summary>
	/// Animates color-based transformations, such as changes in background color or text color.
	/// </summary>
	[AddComponentMenu("UI/ColorAnimator (DAB)", 32)]
	public class ColorAnimator : BasePropertyAnimator<Color>
	{
		protected override void ApplyValue(float curveValue, Color from, Color to)
		{
			// LerpUnclamped lets curves outside 0..1 overshoot the idle or target color.
			_targetGraphic.color = Color.LerpUnclamped(from, to, curveValue);
		}

		protected override void SetIdleValue()
		{
			_idleValue = _targetGraphic.color;
		}
		protected override void OnStartAnimation()
		{
		}

		/// <summary>
		/// This is Unity's editor callback when the component is added or reset. It fills the
		/// fields from the shared config.
		/// </summary>
		void Reset()
		{
			_properties = DabConfig.Instance.DefaultColorProps;
			_animations = DabConfig.Instance.DefaultEventAnimations;
		}
	}
}
