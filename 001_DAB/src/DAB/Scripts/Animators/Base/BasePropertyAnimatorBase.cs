using UnityEngine;

namespace FenmeFen.DAB
{
	/// <summary>
	/// Base class for animators.
	/// </summary>
	public abstract class BasePropertyAnimatorBase : MonoBehaviour
	{
		/// <summary>
		/// Called when an event is fired.
		/// </summary>
		/// <param name="pointerEvent"></param>
		public abstract void SendPointerEvent(DAPointerEvent pointerEvent);
		/// <summary>
		/// Called from Start to capture the value all animations start from.
		/// </summary>
		protected abstract void SetIdleValue();
		/// <summary>
		/// Called each time an animation starts, after state, target and item are set.
		/// </summary>
		protected abstract void OnStartAnimation();
	}
}
