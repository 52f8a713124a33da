// Stand-in for UnityEngine.UI's Selectable (Unity does not run here): interactable state, selection and colour/sprite transitions.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint,
            SpriteSwap,
            Animation
        }

        protected enum SelectionState
        {
            Normal,
            Highlighted,
            Pressed,
            Selected,
            Disabled
        }

        private static readonly List<Selectable> s_Selectables = new List<Selectable>();

        [SerializeField] private Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] private SpriteState m_SpriteState;
        [SerializeField] private bool m_Interactable = true;
        [SerializeField] private Graphic m_TargetGraphic;

        private bool isPointerInside;
        private bool isPointerDown;
        private bool hasSelection;

        public static Selectable[] allSelectablesArray => s_Selectables.FindAll(s => s != null).ToArray();
        public static int allSelectableCount => s_Selectables.FindAll(s => s != null).Count;

        public Navigation navigation
        {
            get { return m_Navigation; }
            set { m_Navigation = value; }
        }

        public Transition transition
        {
            get { return m_Transition; }
            set
            {
                m_Transition = value;
                OnSetProperty();
            }
        }

        public ColorBlock colors
        {
            get { return m_Colors; }
            set
            {
                m_Colors = value;
                OnSetProperty();
            }
        }

        public SpriteState spriteState
        {
            get { return m_SpriteState; }
            set
            {
                m_SpriteState = value;
                OnSetProperty();
            }
        }

        public Graphic targetGraphic
        {
            get { return m_TargetGraphic; }
            set
            {
                m_TargetGraphic = value;
                OnSetProperty();
            }
        }

        public bool interactable
        {
            get { return m_Interactable; }
            set
            {
                if (m_Interactable == value)
                {
                    return;
                }
                m_Interactable = value;
                if (!m_Interactable && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                {
                    EventSystem.current.SetSelectedGameObject(null);
                }
                OnSetProperty();
            }
        }

        public Image image
        {
            get { return m_TargetGraphic as Image; }
            set { m_TargetGraphic = value; }
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (isPointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (isPointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        // False when this is not interactable or a parent CanvasGroup (up to one that ignores its parents) says no.
        public virtual bool IsInteractable()
        {
            if (!m_Interactable)
            {
                return false;
            }
            for (Transform t = transform; t != null; t = t.parent)
            {
                // Only the first CanvasGroup on each object is read, and it is read on every call.
                // Unity checks all groups on an object and caches the answer until a canvas group
                // changes.
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable)
                    {
                        return false;
                    }
                    if (group.ignoreParentGroups)
                    {
                        break;
                    }
                }
            }
            return true;
        }

        protected override void Awake()
        {
            if (m_TargetGraphic == null)
            {
                m_TargetGraphic = GetComponent<Graphic>();
            }
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (!s_Selectables.Contains(this))
            {
                s_Selectables.Add(this);
            }
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
            {
                hasSelection = true;
            }
            isPointerDown = false;
            DoStateTransition(currentSelectionState, true);
        }

        protected override void OnDisable()
        {
            s_Selectables.Remove(this);
            isPointerInside = false;
            isPointerDown = false;
            hasSelection = false;
            // If activeInHierarchy is already false here, DoStateTransition does nothing and the
            // last tint or sprite stays. Unity clears instantly to a white tint or no override
            // sprite.
            DoStateTransition(SelectionState.Normal, true);
            base.OnDisable();
        }

        private void OnSetProperty()
        {
            // This transition is always instant. In play mode Unity fades to the new state over
            // fadeDuration.
            DoStateTransition(currentSelectionState, true);
        }

        protected void EvaluateAndTransitionToSelectionState()
        {
            if (IsActive() && IsInteractable())
            {
                DoStateTransition(currentSelectionState, false);
            }
        }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }
            Color tint;
            Sprite sprite;
            switch (state)
            {
                case SelectionState.Highlighted: tint = m_Colors.highlightedColor; sprite = m_SpriteState.highlightedSprite; break;
                case SelectionState.Pressed: tint = m_Colors.pressedColor; sprite = m_SpriteState.pressedSprite; break;
                case SelectionState.Selected: tint = m_Colors.selectedColor; sprite = m_SpriteState.selectedSprite; break;
                case SelectionState.Disabled: tint = m_Colors.disabledColor; sprite = m_SpriteState.disabledSprite; break;
                default: tint = m_Colors.normalColor; sprite = null; break;
            }
            // Transition.Animation does nothing here. Unity fires the state's trigger on the
            // object's Animator.
            if (m_Transition == Transition.ColorTint && m_TargetGraphic != null)
            {
                m_TargetGraphic.CrossFadeColor(tint * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
            }
            else if (m_Transition == Transition.SpriteSwap && image != null)
            {
                image.overrideSprite = sprite;
            }
        }

        protected bool IsHighlighted()
        {
            return IsActive() && IsInteractable() && isPointerInside && !isPointerDown && !hasSelection;
        }

        protected bool IsPressed()
        {
            return IsActive() && IsInteractable() && isPointerDown;
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting)
            {
                return;
            }
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Only Explicit navigation gives a neighbour. For Automatic, Horizontal and Vertical modes
        /// Unity searches nearby selectables by position, while here these return null, so OnMove
        /// selects nothing.
        /// </summary>
        public virtual Selectable FindSelectableOnLeft() { return m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnLeft : null; }
        public virtual Selectable FindSelectableOnRight() { return m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnRight : null; }
        public virtual Selectable FindSelectableOnUp() { return m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnUp : null; }
        public virtual Selectable FindSelectableOnDown() { return m_Navigation.mode == Navigation.Mode.Explicit ? m_Navigation.selectOnDown : null; }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = eventData.moveDir switch
            {
                MoveDirection.Left => FindSelectableOnLeft(),
                MoveDirection.Right => FindSelectableOnRight(),
                MoveDirection.Up => FindSelectableOnUp(),
                MoveDirection.Down => FindSelectableOnDown(),
                _ => null
            };
            if (next != null && next.IsActive())
            {
                eventData.selectedObject = next.gameObject;
            }
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            if (IsInteractable() && m_Navigation.mode != Navigation.Mode.None && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            }
            isPointerDown = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            isPointerDown = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            isPointerInside = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            isPointerInside = false;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            hasSelection = true;
            EvaluateAndTransitionToSelectionState();
        }

        public virtual void OnDeselect(BaseEventData eventData)
        {
            hasSelection = false;
            EvaluateAndTransitionToSelectionState();
        }
    }
}
