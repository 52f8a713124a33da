/*
 * Extends the Unity UI Selectable into a button that, for pointer and selection callbacks, runs
 * its own interactable check, invokes a serialized UnityEvent, then plays a per-event clip and
 * forwards the event to every property animator found under its target graphics. OnEnable must run
 * before events arrive so the animator map is built. Interactable keeps its own flag and the base
 * Selectable flag in step and announces each change as a pointer event. Navigation reads and
 * writes Selectable's private navigation field through reflection.
 */
using FenmeFen.DAG;
using FenmeFen.DAI;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace FenmeFen.DAB
{
    [AddComponentMenu("UI/D.A. Button (DAB)", 32)]
    public class DAButton : Selectable,
        IPointerDownHandler,
        IPointerClickHandler,
        IPointerEnterHandler,
        IPointerExitHandler,
        ISelectHandler,
        IDeselectHandler
    {
        /// <summary>
        /// Each entry is a root whose child animators receive this button's events; changes to the
        /// list take effect only on the next OnEnable, which builds the animator map from it.
        /// </summary>
        [SerializeField] private List<MonoBehaviour> _targetGraphics = new();
        /// <summary>
        /// A struct, so this is never null itself; only its AudioSource and clips can be missing.
        /// </summary>
        [SerializeField] private DAB_Audio _audio;

        [SerializeField] private UnityEvent _onPointerClick;
        [SerializeField] private UnityEvent _onPointerEnter;
        [SerializeField] private UnityEvent _onPointerExit;
        [SerializeField] private UnityEvent _onSelect;
        [SerializeField] private UnityEvent _onDeselect;

        [SerializeProperty(nameof(_targetGraphics))]
        public List<MonoBehaviour> TargetGraphics => _targetGraphics;

        [SerializeProperty(nameof(_audio))]
        public DAB_Audio Audio => _audio;

        [SerializeProperty(nameof(_onPointerClick))]
        public UnityEvent OnPointerClickEvent => _onPointerClick;

        [SerializeProperty(nameof(_onPointerEnter))]
        public UnityEvent OnPointerEnterEvent => _onPointerEnter;

        [SerializeProperty(nameof(_onPointerExit))]
        public UnityEvent OnPointerExitEvent => _onPointerExit;

        [SerializeProperty(nameof(_onSelect))]
        public UnityEvent OnSelectEvent => _onSelect;

        [SerializeProperty(nameof(_onDeselect))]
        public UnityEvent OnDeselectEvent => _onDeselect;

        /// <summary>
        /// Gate checked by every handler below, kept separately from Selectable's own interactable
        /// flag and synced to it only through the Interactable setter.
        /// </summary>
        [SerializeField] private bool _interactable = true;

        [SerializeProperty(nameof(_interactable))]
        public bool Interactable
        {
            get => _interactable;
            set
            {
                // Equal values return early, so assigning the same value again sends no duplicate
                // OnInteractable or OnNonInteractable event.
                if (_interactable == value)
                {
                    return;
                }

                _interactable = value;
                base.interactable = value;

                // Sent after both flags change; PlaySound has no case for these two events, so for
                // them it only stops the audio source before animators are notified.
                SendEvent(_interactable ? DAPointerEvent.OnInteractable : DAPointerEvent.OnNonInteractable);
            }
        }

        /// <summary>
        /// Built in OnEnable: each target graphic maps to the animators on it and its children, and
        /// a graphic listed twice is one key, so its animators are notified once per event.
        /// </summary>
        private readonly Dictionary<MonoBehaviour,
            List<BasePropertyAnimatorBase>> _animators = new();

        /// <summary>
        /// Looked up on first access and then shared by all instances.
        /// </summary>
        private static FieldInfo __navigationField;
        private static FieldInfo _navigationField =>
            __navigationField ??= typeof(Selectable).GetField("m_Navigation", (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

        [SerializeProperty("m_Navigation")]
        public Navigation Navigation
        {
            // Navigation is a struct, so the getter returns a copy; edits to it must be written
            // back through the setter.
            get => (Navigation)_navigationField.GetValue(this);
            set => _navigationField.SetValue(this, value);
        }

        [SerializeField] private NavigationType _navigationType;

        [SerializeProperty(nameof(_navigationType))]
        public NavigationType NavigationType => _navigationType;

        protected override void OnEnable()
        {
            base.OnEnable();

            // Cleared and rebuilt on every enable so added or removed child animators are picked
            // up.
            _animators.Clear();

            foreach (var item in _targetGraphics)
            {
                if (item == null)
                {
                    continue;
                }

                var animators = item.GetComponentsInChildren<BasePropertyAnimatorBase>();

                if (animators.Length == 0)
                {
                    continue;
                }

                _animators[item] = new List<BasePropertyAnimatorBase>(animators);
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            // With AllExceptMouse the press is ignored entirely, so a mouse press neither runs
            // Selectable's press handling nor selects the button; only All does both.
            if (_navigationType == NavigationType.All)
            {
                base.OnPointerDown(eventData);

                if (_interactable == false)
                {
                    return;
                }

                // Selecting through the EventSystem makes it send the deselect and select
                // callbacks, which reach OnSelect below.
                if (EventSystem.current != null)
                {
                    EventSystem.current.SetSelectedGameObject(gameObject, eventData);
                }
            }
        }


        /// <summary>
        /// Not an override, since it comes from IPointerClickHandler; the UnityEvent fires before
        /// the sound and the animators.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (_interactable == false)
            {
                return;
            }

            _onPointerClick?.Invoke();
            SendEvent(DAPointerEvent.OnPointerClick);
        }

        /// <summary>
        /// The source is stopped before the clip is checked, so any sound on it is cut even when
        /// this event has no clip assigned.
        /// </summary>
        private void PlaySound(DAPointerEvent pointerEvent)
        {
            // Unity's object null check: an unassigned or destroyed source means no stop and no
            // sound.
            if (_audio.AudioSource == null)
            {
                return;
            }

            _audio.AudioSource.Stop();

            switch (pointerEvent)
            {
                case DAPointerEvent.OnPointerClick:
                    if (_audio.OnPointerClick) _audio.AudioSource.PlayOneShot(_audio.OnPointerClick);
                    break;
                case DAPointerEvent.OnPointerEnter:
                    if (_audio.OnPointerEnter) _audio.AudioSource.PlayOneShot(_audio.OnPointerEnter);
                    break;
                case DAPointerEvent.OnPointerExit:
                    if (_audio.OnPointerExit) _audio.AudioSource.PlayOneShot(_audio.OnPointerExit);
                    break;
                case DAPointerEvent.OnSelect:
                    if (_audio.OnSelect) _audio.AudioSource.PlayOneShot(_audio.OnSelect);
                    break;
                case DAPointerEvent.OnDeselect:
                    if (_audio.OnDeselect) _audio.AudioSource.PlayOneShot(_audio.OnDeselect);
                    break;
            }
        }

        public override void OnPointerEnter(PointerEventData eventData)
        {
            // Base runs before the gate, so Selectable's own state tracking continues even while
            // this button's callbacks are suppressed.
            base.OnPointerEnter(eventData);

            if (_interactable == false)
            {
                return;
            }

            _onPointerEnter?.Invoke();
            SendEvent(DAPointerEvent.OnPointerEnter);
        }

        public override void OnPointerExit(PointerEventData eventData)
        {
            base.OnPointerExit(eventData);

            if (_interactable == false)
            {
                return;
            }

            _onPointerExit?.Invoke();
            SendEvent(DAPointerEvent.OnPointerExit);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);

            if (_interactable == false)
            {
                return;
            }

            _onSelect?.Invoke();
            SendEvent(DAPointerEvent.OnSelect);
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);

            if (_interactable == false)
            {
                return;
            }

            _onDeselect?.Invoke();
            SendEvent(DAPointerEvent.OnDeselect);
        }

        /// <summary>
        /// Sound first, then each animator of each target graphic; before OnEnable has run the map
        /// is empty and only the sound plays.
        /// </summary>
        private void SendEvent(DAPointerEvent pointerEvent)
        {
            PlaySound(pointerEvent);

            foreach (var item in _animators)
            {
                foreach (var _animator in item.Value)
                {
                    _animator.SendPointerEvent(pointerEvent);
                }
            }
        }
    }
}
