/*
 * Shared data types for the button and its animators: navigation and animation-state enums, the
 * pointer events the button sends, a flag set that mirrors them, serializable audio and animation
 * settings, per-state value slots, and the keys passed to Localize. The structs expose serialized
 * private fields through plain get/set properties, so a copy returned by a property must be
 * assigned back to change the stored value.
 */
using UnityEngine;
using UnityEngine.Events;

namespace FenmeFen.DAB
{
    /// <summary>
    /// DAButton.OnPointerDown only handles the press and selects the button for All; with
    /// AllExceptMouse, pointer presses are left unhandled.
    /// </summary>
    public enum NavigationType
    {
        AllExceptMouse = 0,
        All = 1
    }

    public enum DAState
    {
        Idle,
        Forward,
        Backward,
        Interrupt,
        Wait
    }

    /// <summary>
    /// Values start at 1; DAButton's PlaySound has a sound case for every event except
    /// OnInteractable and OnNonInteractable.
    /// </summary>
    public enum DAPointerEvent
    {
        OnPointerClick = 1,
        OnPointerEnter = 2,
        OnPointerExit = 3,
        OnInteractable = 4,
        OnNonInteractable = 5,
        OnSelect = 6,
        OnDeselect = 7
    }

    /// <summary>
    /// Uses the same names as DAPointerEvent, each with the value 1 &lt;&lt; (event value − 1):
    /// OnSelect 6 gives 32, so several events combine in one mask.
    /// </summary>
    [System.Flags]
    public enum FoldoutEvents
    {
        OnPointerClick = 1,
        OnPointerEnter = 2,
        OnPointerExit = 4,
        OnInteractable = 8,
        OnNonInteractable = 16,
        OnSelect = 32,
        OnDeselect = 64,
    }

    /// <summary>
    /// One clip for each event that has a sound, played on AudioSource; an unset clip plays
    /// nothing, but the source is still stopped.
    /// </summary>
    [System.Serializable]
    public struct DAB_Audio
    {
        [SerializeField] private AudioSource audioSource;
        [SerializeField] private AudioClip onPointerClick;
        [SerializeField] private AudioClip onPointerEnter;
        [SerializeField] private AudioClip onPointerExit;
        [SerializeField] private AudioClip onSelect;
        [SerializeField] private AudioClip onDeselect;

        public AudioSource AudioSource { get => audioSource; set => audioSource = value; }
        public AudioClip OnPointerClick { get => onPointerClick; set => onPointerClick = value; }
        public AudioClip OnPointerEnter { get => onPointerEnter; set => onPointerEnter = value; }
        public AudioClip OnPointerExit { get => onPointerExit; set => onPointerExit = value; }
        public AudioClip OnSelect { get => onSelect; set => onSelect = value; }
        public AudioClip OnDeselect { get => onDeselect; set => onDeselect = value; }
    }

    /// <summary>
    /// One timing setting per button state; RotationAnimator checks Looped.Enabled to choose its
    /// spin mode.
    /// </summary>
    [System.Serializable]
    public struct EventAnimations
    {
        [SerializeField] private AnimationItem pressed;
        [SerializeField] private AnimationItem highlighted;
        [SerializeField] private AnimationItem selected;
        [SerializeField] private AnimationItem disabled;
        [SerializeField] private AnimationItem looped;

        public AnimationItem Pressed { get => pressed; set => pressed = value; }
        public AnimationItem Highlighted { get => highlighted; set => highlighted = value; }
        public AnimationItem Selected { get => selected; set => selected = value; }
        public AnimationItem Disabled { get => disabled; set => disabled = value; }
        public AnimationItem Looped { get => looped; set => looped = value; }
    }

    /// <summary>
    /// Duration is in seconds, since RotationAnimator divides 360 by it to get degrees per second.
    /// </summary>
    [System.Serializable]
    public struct AnimationItem
    {
        [SerializeField] private bool enabled;
        [SerializeField] private bool pingPong;
        [SerializeField] private float duration;
        [SerializeField] private AnimationCurve curve;

        public bool Enabled { get => enabled; set => enabled = value; }
        public bool PingPong { get => pingPong; set => pingPong = value; }
        public float Duration { get => duration; set => duration = value; }
        public AnimationCurve Curve { get => curve; set => curve = value; }
    }

    /// <summary>
    /// Holds a target value for each state, matching the five slots of EventAnimations.
    /// </summary>
    [System.Serializable]
    public struct AnimatedProperty<T>
    {
        [SerializeField] private T pressed;
        [SerializeField] private T highlighted;
        [SerializeField] private T selected;
        [SerializeField] private T disabled;
        [SerializeField] private T looped;

        public T Pressed { get => pressed; set => pressed = value; }
        public T Highlighted { get => highlighted; set => highlighted = value; }
        public T Selected { get => selected; set => selected = value; }
        public T Disabled { get => disabled; set => disabled = value; }
        public T Looped { get => looped; set => looped = value; }
    }

    /// <summary>
    /// The default value has a null gradient and an angle of 0, which both gradient animators
    /// return when their component is missing.
    /// </summary>
    [System.Serializable]
    public struct AnimatedGradient
    {
        [SerializeField] private Gradient _gradient;
        [SerializeField] private float _angle;

        public Gradient Gradient { get => _gradient; set => _gradient = value; }
        public float Angle { get => _angle; set => _angle = value; }

        public AnimatedGradient(Gradient gradient, float angle)
        {
            _gradient = gradient;
            _angle = angle;
        }
    }

    /// <summary>
    /// Passed through Localize to the configured localizator to produce log text.
    /// </summary>
    public enum DabLocKey
    {
        log_gradient_key_mismatch,
        log_pointer_event_changed,
        log_state_changed,
        log_animation_curve_null,
        log_pointer_event_non_interactable,
        log_pointer_event_disabled,
        log_pointer_event_select_guard,
        log_pointer_event_duplicate,
        log_pointer_event_received,
        log_pointer_event_already_at_target,
        log_pointer_event_value,
        log_uigradient_type_not_found,
        log_uigradient_component_missing
    }
}
