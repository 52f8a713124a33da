/*
 * Animates one property of type T between a captured idle value and event-specific target values,
 * using a small state machine that advances once per frame. SendPointerEvent maps a UI event to a
 * target value and an AnimationItem, then filters it. A surviving event starts a Forward run,
 * queues itself behind a short Interrupt rewind, or sends the state Backward. Update moves
 * _currentTime forward or back, turns it into a clamped progress and curve value, and passes the
 * curve value, idle value and target to ApplyValue. Reaching either end then decides whether to
 * hold, reverse, loop, start the queued animation or go Idle.
 */
using FenmeFen.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace FenmeFen.DAB
{
	/// <summary>
	/// A universal animator class for animating properties of type <typeparamref name="T"/>.
	/// This class handles all animation logic, and derived classes are only responsible for defining the property type 
	/// and implementing the method for applying animation effects to that property.
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public abstract class BasePropertyAnimator<T> : BasePropertyAnimatorBase
    {
		Graphic __targetGraphic;
		protected Graphic _targetGraphic
		{
			get
			{
				// The Graphic is looked up on first use and looked up again whenever Unity reports
				// the cached reference as null, for example after it is destroyed.
				if (__targetGraphic == null)
					__targetGraphic = GetComponent<Graphic>();

				return __targetGraphic;
			}
		}
		[SerializeField] protected AnimatedProperty<T> _properties;
		[Space]
		[SerializeField] protected EventAnimations _animations;
		public AnimatedProperty<T> Properties { get => _properties; set => _properties = value; }
		public EventAnimations Animations { get => _animations; set => _animations = value; }
		[Space]
		[SerializeField, HideInInspector] DAPointerEvent __pointerEvent;
		[SerializeField, HideInInspector] DAState __state;

		[Space]
		[SerializeField] protected bool _debugMode;

		/// <summary>
		/// Idle property value.
		/// </summary>
		protected T _idleValue;

		/// <summary>
		/// Target property value.
		/// </summary>
		protected T _targetValue;

		/// <summary>
		/// Property value that set after animation ends.
		/// </summary>
		protected T _pendingValue;

		/// <summary>
		/// Current running animation.
		/// </summary>
		protected AnimationItem _targetAnimation;

		/// <summary>
		/// Animation which runs after current animation ends.
		/// </summary>
		protected AnimationItem? _pendingAnimation;

		/// <summary>
		/// Progress of current animation.
		/// </summary>
		protected float _progress;

		/// <summary>
		/// Current animation curve value.
		/// </summary>
		protected float _curveValue;

		/// <summary>
		/// Current time of animation.
		/// </summary>
		protected float _currentTime;

		DAPointerEvent _pointerEvent
		{
			get
			{
				return __pointerEvent;
			}

			set
			{
				if (_debugMode)
					Debug.Log(DabLocKey.log_pointer_event_changed.Localize(name, __pointerEvent, value));

				__pointerEvent = value;
			}
		}

		DAState _state
		{
			get
			{
				return __state;
			}

			set
			{
				if (_debugMode)
					Debug.Log(DabLocKey.log_state_changed.Localize(name, __state, value));

				__state = value;
			}
		}

		void Start()
		{
			// Every ApplyValue call interpolates from this captured value, so it must be taken
			// before any run starts.
			SetIdleValue();

			if (_animations.Looped.Enabled)
				StartLoopAnimation();
		}

		protected void StartLoopAnimation()
		{
			StartAnimation(_properties.Looped, _animations.Looped);
		}

		void Update()
		{
			// Idle and Wait keep the last applied value, and only Forward, Backward and Interrupt
			// advance time.
			if (_state == DAState.Idle || _state == DAState.Wait)
				return;

			if (_targetAnimation.Curve == null)
			{
				if (_debugMode)
					Debug.LogWarning(DabLocKey.log_animation_curve_null.Localize(name));

				return;
			}

			if (_state == DAState.Forward)
			{
				_currentTime += Time.deltaTime;
			}
			else if (_state == DAState.Backward || _state == DAState.Interrupt)
			{
				_currentTime -= Time.deltaTime;
			}

			// _currentTime is not clamped and can overshoot by part of a frame, so progress is
			// clamped. Example: Duration 0.5 and _currentTime 0.2 give progress 0.4.
			_progress = Mathf.Clamp01(_currentTime / _targetAnimation.Duration);
			_curveValue = _targetAnimation.Curve.Evaluate(_progress);

			ApplyValue(_curveValue, _idleValue, _targetValue);

			if (_progress >= 1f)
			{
				// Enter, Select and NonInteractable describe lasting conditions, so the animation
				// holds at its end in Wait until Exit, Deselect or Interactable sends it Backward.
				if (_pointerEvent == DAPointerEvent.OnNonInteractable
					|| _pointerEvent == DAPointerEvent.OnPointerEnter
					|| _pointerEvent == DAPointerEvent.OnSelect)
				{
					_state = DAState.Wait;
					return;
				}

				if (_targetAnimation.PingPong)
				{
					_state = DAState.Backward;
					return;
				}

				if (_animations.Looped.Enabled && _pointerEvent != DAPointerEvent.OnNonInteractable)
				{
					StartLoopAnimation();
					return;
				}

				_state = DAState.Idle;
			}
			else if (_progress <= 0f)
			{
				// This is reached after a Backward run or an Interrupt rewind, and a queued
				// animation then starts Forward from time 0 with its own target.
				if (_pendingAnimation != null)
				{
					StartAnimation(_pendingValue, _pendingAnimation.Value);
					_pendingAnimation = null;
				}
				else
				{
					if (_animations.Looped.Enabled)
					{
						StartLoopAnimation();
					}

					else
						_state = DAState.Idle;
				}
			}
		}

		/// <summary>
		/// Apply an interpolated value based on the animation curve value.
		/// </summary>
		/// <param name="curveValue"></param>
		/// <param name="from"></param>
		/// <param name="to"></param>
		protected abstract void ApplyValue(float curveValue, T from, T to);

		(T, AnimationItem) GetAnimationDataByPointerEvent(DAPointerEvent pointerEvent)
		{
			// Paired events share one property and animation: one plays it forward and its
			// counterpart plays it back. An unlisted event yields default values.
			switch (pointerEvent)
			{
				case DAPointerEvent.OnPointerClick:
					return (_properties.Pressed, _animations.Pressed);

				case DAPointerEvent.OnPointerEnter:
				case DAPointerEvent.OnPointerExit:
					return (_properties.Highlighted, _animations.Highlighted);

				case DAPointerEvent.OnSelect:
				case DAPointerEvent.OnDeselect:
					return (_properties.Selected, _animations.Selected);

				case DAPointerEvent.OnInteractable:
				case DAPointerEvent.OnNonInteractable:
					return (_properties.Disabled, _animations.Disabled);

				default:
					return default;
			}
		}

		public override void SendPointerEvent(DAPointerEvent pointerEvent)
		{
			// While non-interactable, every event except OnInteractable is dropped, and the
			// recorded event stays unchanged.
			if (_pointerEvent == DAPointerEvent.OnNonInteractable
				 && pointerEvent != DAPointerEvent.OnInteractable)
			{
				if (_debugMode)
					Debug.Log(DabLocKey.log_pointer_event_non_interactable.Localize(name, pointerEvent));

				return;
			}

			// Select the target value and animation item based on the received event
			(T targetValue, AnimationItem animation) = this.GetAnimationDataByPointerEvent(pointerEvent);

			// Disabled animations return before _pointerEvent is updated, so they do not affect
			// the guards below.
			if (animation.Enabled == false)
			{
				if (_debugMode)
					Debug.Log(DabLocKey.log_pointer_event_disabled.Localize(name, pointerEvent));

				return;
			}

			// While selected, only OnDeselect gets through, so hovering or clicking cannot disturb
			// a selected element.
			if (pointerEvent != DAPointerEvent.OnDeselect
				&& _pointerEvent == DAPointerEvent.OnSelect)
			{
				if (_debugMode)
					Debug.Log(DabLocKey.log_pointer_event_select_guard.Localize(name, pointerEvent));

				return;
			}

			if (pointerEvent == DAPointerEvent.OnPointerEnter ||
				 pointerEvent == DAPointerEvent.OnSelect)
			{
				// A repeated Enter or Select is ignored while running, but it is let through once
				// the animation holds in Wait.
				if (_pointerEvent == pointerEvent && _state != DAState.Wait)
				{
					if (_debugMode)
						Debug.Log(DabLocKey.log_pointer_event_duplicate.Localize(name, pointerEvent));

					return;
				}
			}

			if (_debugMode)
				Debug.Log(DabLocKey.log_pointer_event_received.Localize(name, pointerEvent, _pointerEvent));

			switch (pointerEvent)
			{
				// Start "Forward" animation every time we receive following events.
				case DAPointerEvent.OnPointerClick:
				case DAPointerEvent.OnPointerEnter:
				case DAPointerEvent.OnNonInteractable:
				case DAPointerEvent.OnSelect:

					// If the animation has already finished at the same target, nothing restarts
					// and only the recorded event changes.
					if (_progress >= 1f && targetValue.Equals(_targetValue))
					{
						if (_debugMode)
							Debug.Log(DabLocKey.log_pointer_event_already_at_target.Localize(name, pointerEvent));
					}
					else
					{
						if (_debugMode)
							Debug.Log(DabLocKey.log_pointer_event_value.Localize(name, pointerEvent));

						if (_state == DAState.Forward ||
							 _state == DAState.Backward ||
							 _state == DAState.Wait)
						{
							_state = DAState.Interrupt;
							// The transition curve runs linearly from 0 up to the curve value at
							// interruption, and time starts at its end, so nothing jumps. Example:
							// interrupted at 0.6, after 0.05 s progress is 0.5 and the curve gives
							// 0.3. At 0.1 s it reaches 0 and Update starts the pending animation.
							_targetAnimation = CreateTransitionItem(_curveValue);
							_currentTime = _targetAnimation.Duration;
							_pendingAnimation = animation;
							_pendingValue = targetValue;
						}
						else if (_state == DAState.Idle)
						{
							StartAnimation(targetValue, animation);
						}
					}
					break;

				case DAPointerEvent.OnInteractable:

					// Reverses the current animation toward idle while keeping its target value.
					_state = DAState.Backward;
					break;

				// Start "Backward" animation every time we receive following events.
				case DAPointerEvent.OnPointerExit:
				case DAPointerEvent.OnDeselect:
					_state = DAState.Backward;
					break;
			}

			_pointerEvent = pointerEvent;
		}

		AnimationItem CreateTransitionItem(float currentCurveValue)
		{
			return new AnimationItem
			{
				Curve = AnimationCurve.Linear(0, 0, 1, currentCurveValue),
				Duration = 0.1f,
				PingPong = false
			};
		}
		void StartAnimation(T targetValue, AnimationItem animation)
		{
			_state = DAState.Forward;
			_targetValue = targetValue;
			_targetAnimation = animation;
			// Resetting time makes progress start at 0 whatever the previous run did, and
			// OnStartAnimation then lets a subclass react.
			_currentTime = 0;
			OnStartAnimation();
		}
	}
}
