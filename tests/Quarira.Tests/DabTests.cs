/*
 * Drives DAButton and its property animators the way the event system would. MakeButton builds an
 * inactive button, lets the caller add animators, then adds the DAButton and points its target
 * graphics at the Image. Only after that does it activate the object and step one frame. Send runs
 * a pointer event handler directly on the button object. Animators are created by type name and
 * given target values and timings. RunFor and Step then advance time so tests can read transform,
 * colour or gradient values mid-animation and at rest, while UnityHost.Log and TestWorld.Printed
 * capture logging and audio output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FenmeFen.DAB;
using FenmeFen.DAG;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Xunit;

namespace Quarira.Tests
{
    // 001_DAB: a DAButton with its animators, as a scene holds it, driven by the EventSystem's pointer events.
    public class DabTests
    {
        /// <summary>
        /// A linear 0-to-1 curve makes progress equal elapsed time over duration, so halfway values
        /// can be predicted exactly.
        /// </summary>
        private static readonly AnimationCurve Linear = AnimationCurve.Linear(0f, 0f, 1f, 1f);

        private static AnimationItem Item(float duration, bool pingPong = false)
        {
            return new AnimationItem { Enabled = true, Duration = duration, PingPong = pingPong, Curve = Linear };
        }

        private static void SetSerialized(object target, string field, object value)
        {
            // Walks up the base types because Type.GetField does not return private fields
            // declared on a base class; an unknown name throws with the field name as the message.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (info != null)
                {
                    info.SetValue(target, value);
                    return;
                }
            }

            throw new ArgumentException(field);
        }

        // A button object with an Image and a DAButton whose target graphic is that Image; the animators are added to it first.
        private static DAButton MakeButton(Action<GameObject> addAnimators)
        {
            TestWorld.Start();
            new GameObject("EventSystem", typeof(EventSystem));
            GameObject canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            GameObject buttonObject = new GameObject("Button", typeof(RectTransform), typeof(Image));
            buttonObject.transform.SetParent(canvas.transform, false);
            // The object stays inactive while components are added, so the DAButton's Awake and
            // OnEnable run only after its animators and target graphics are in place.
            buttonObject.SetActive(false);
            addAnimators(buttonObject);
            DAButton button = buttonObject.AddComponent<DAButton>();
            SetSerialized(button, "_targetGraphics", new List<MonoBehaviour> { buttonObject.GetComponent<Image>() });
            buttonObject.SetActive(true);
            // One step lets the first frame run before any event is sent.
            UnityHost.Step();
            return button;
        }

        // Animators by type name: most of them are internal to 001_DAB, as a scene adds them.
        private static BasePropertyAnimator<TValue> AddAnimator<TValue>(GameObject target, string animatorName, AnimatedProperty<TValue> properties, EventAnimations animations)
        {
            // Types are resolved by name in the DAButton assembly under the FenmeFen.DAB
            // namespace, then given their properties and timings.
            Type type = typeof(DAButton).Assembly.GetType("FenmeFen.DAB." + animatorName);
            BasePropertyAnimator<TValue> animator = (BasePropertyAnimator<TValue>)target.AddComponent(type);
            animator.Properties = properties;
            animator.Animations = animations;
            return animator;
        }

        private static void Send<T>(DAButton button, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
        {
            // Each call uses a fresh PointerEventData on the current EventSystem and invokes the
            // handler on the button without any raycast.
            ExecuteEvents.Execute(button.gameObject, new PointerEventData(EventSystem.current), handler);
        }

        [Fact]
        public void PointerEnterScalesForwardAndExitScalesBackWithTheConfigDefaults()
        {
            // The defaults an animator takes when added in the editor, from the DabConfig asset in Resources.
            DAButton button = MakeButton(go => AddAnimator(go, "ScaleAnimator", DabConfig.Instance.DefaultScaleProps, DabConfig.Instance.DefaultEventAnimations));
            Transform transform = button.transform;

            // With the config defaults the scale is about halfway (1.02 to 1.03) after 0.075 s and
            // settles at 1.05 by 0.275 s; exit returns it to 1 within 0.3 s.
            Send(button, ExecuteEvents.pointerEnterHandler);
            UnityHost.RunFor(0.075f);
            Assert.InRange(transform.localScale.x, 1.02f, 1.03f);
            UnityHost.RunFor(0.2f);
            Assert.Equal(1.05f, transform.localScale.x, 3);

            Send(button, ExecuteEvents.pointerExitHandler);
            UnityHost.RunFor(0.3f);
            Assert.Equal(1f, transform.localScale.x, 3);
        }

        [Fact]
        public void ClickPingPongsBackToIdleAndALoopRunsFromStart()
        {
            BasePropertyAnimator<Vector2> looped = null;
            DAButton button = MakeButton(go =>
            {
                // A Pressed rotation of 90 over 0.2 s that ping-pongs: at 0.2 s localEulerAngles.z
                // reads 270, which is -90 in the 0 to 360 range, and by 0.5 s it is back at 0.
                AddAnimator<float>(go, "RotationAnimator",
                    new AnimatedProperty<float> { Pressed = 90f },
                    new EventAnimations { Pressed = Item(0.2f, pingPong: true) });
                looped = AddAnimator<Vector2>(go, "PositionAnimator",
                    new AnimatedProperty<Vector2> { Looped = new Vector2(0f, 10f) },
                    new EventAnimations { Looped = Item(0.4f, pingPong: true) });
            });

            Send(button, ExecuteEvents.pointerClickHandler);
            UnityHost.RunFor(0.2f);
            Assert.Equal(270f, button.transform.localEulerAngles.z, 1);
            UnityHost.RunFor(0.3f);
            Assert.Equal(0f, button.transform.localEulerAngles.z, 1);

            // Over 120 frames the looped y ping-pongs between 0 and 10: its peak reaches 10 and
            // the last value stays in range.
            float top = 0f;
            for (int frame = 0; frame < 120; frame++)
            {
                UnityHost.Step();
                top = Math.Max(top, ((RectTransform)looped.transform).anchoredPosition.y);
            }

            Assert.Equal(10f, top, 0);
            Assert.InRange(((RectTransform)looped.transform).anchoredPosition.y, 0f, 10f);
        }

        [Fact]
        public void ClickInvokesEventsAndSoundUnlessNotInteractable()
        {
            DAButton button = MakeButton(go => AddAnimator<Color>(go, "ColorAnimator",
                new AnimatedProperty<Color> { Disabled = Color.gray },
                new EventAnimations { Disabled = Item(0.1f) }));
            int clicks = 0;
            UnityEvent onClick = new UnityEvent();
            onClick.AddListener(() => clicks++);
            // The click event and audio are injected as a scene would hold them; the host prints
            // "audio: " plus the clip name when the clip plays.
            SetSerialized(button, "_onPointerClick", onClick);
            AudioSource source = button.gameObject.AddComponent<AudioSource>();
            SetSerialized(button, "_audio", new DAB_Audio { AudioSource = source, OnPointerClick = new AudioClip { name = "tap" } });

            Send(button, ExecuteEvents.pointerClickHandler);
            Assert.Equal(1, clicks);
            Assert.Contains("audio: tap", TestWorld.Printed);

            // Turning Interactable off must also clear the Selectable flag and block clicks. After
            // 0.2 s the 0.1 s Disabled animation has left the image grey.
            button.Interactable = false;
            UnityHost.RunFor(0.2f);
            Send(button, ExecuteEvents.pointerClickHandler);
            Assert.Equal(1, clicks);
            Assert.False(button.interactable);
            Assert.Equal(Color.gray, button.GetComponent<Image>().color);
        }

        [Fact]
        public void AnAddedButtonHasItsClickEventAndAClickPingPongsToThePressedColour()
        {
            // With the default colour settings a click dips red to 0.8 within 30 frames, and red
            // is back at 1 at the end.
            DAButton button = MakeButton(go => AddAnimator(go, "ColorAnimator", DabConfig.Instance.DefaultColorProps, DabConfig.Instance.DefaultEventAnimations));
            int clicks = 0;
            button.OnPointerClickEvent.AddListener(() => clicks++);
            Send(button, ExecuteEvents.pointerClickHandler);
            Assert.Equal(1, clicks);

            float darkest = 1f;
            for (int frame = 0; frame < 30; frame++)
            {
                UnityHost.Step();
                darkest = Math.Min(darkest, button.GetComponent<Image>().color.r);
            }

            Assert.Equal(0.8f, darkest, 2);
            Assert.Equal(1f, button.GetComponent<Image>().color.r, 3);
        }

        [Fact]
        public void GradientAnimatorLerpsKeysAndAngleAndTheMissingUiGradientIsSkipped()
        {
            Gradient from = new Gradient();
            from.SetKeys(new[] { new GradientColorKey(Color.black, 0f), new GradientColorKey(Color.black, 1f) }, new[] { new GradientAlphaKey(1f, 0f) });
            Gradient to = new Gradient();
            to.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, new[] { new GradientAlphaKey(1f, 0f) });
            Type gradientAnimator = typeof(DAButton).Assembly.GetType("FenmeFen.DAB.DAGradientAnimator");
            Type uiGradientAnimator = typeof(DAButton).Assembly.GetType("FenmeFen.DAB.UIGradientAnimator");
            // Black to white over one second with a target angle of 90: at 0.5 s the first key's
            // red is 0.5 and the angle 45, both midway.
            DAButton button = MakeButton(go =>
            {
                DAGradient gradient = go.AddComponent<DAGradient>();
                gradient.Gradient = from;
                BasePropertyAnimator<AnimatedGradient> animator = (BasePropertyAnimator<AnimatedGradient>)go.AddComponent(gradientAnimator);
                animator.Properties = new AnimatedProperty<AnimatedGradient> { Highlighted = new AnimatedGradient(to, 90f) };
                animator.Animations = new EventAnimations { Highlighted = Item(1f) };
                // This animator's target type is absent, so a log line with the
                // uigradient-type-not-found key is expected while the other animator still runs.
                go.AddComponent(uiGradientAnimator);
            });

            Send(button, ExecuteEvents.pointerEnterHandler);
            UnityHost.RunFor(0.5f);
            DAGradient shown = button.GetComponent<DAGradient>();
            Assert.Equal(0.5f, shown.Gradient.colorKeys[0].color.r, 1);
            Assert.Equal(45f, shown.Angle, 0);
            Assert.Contains(UnityHost.Log, line => line.Contains(nameof(DabLocKey.log_uigradient_type_not_found)));
        }

        [Fact]
        public void DebugModeLogsLocalizedStateChanges()
        {
            BasePropertyAnimator<Vector2> scale = null;
            DAButton button = MakeButton(go =>
            {
                scale = AddAnimator<Vector2>(go, "ScaleAnimator",
                    new AnimatedProperty<Vector2> { Selected = Vector2.one * 2f },
                    new EventAnimations { Selected = Item(0.2f), Highlighted = Item(0.2f) });
                // SetSerialized searches base types too, so the debug flag is found even if it is
                // declared on a base class.
                SetSerialized(scale, "_debugMode", true);
            });

            // After select, then pointer enter, the log must hold the localized Idle-to-Forward
            // change and the select-guard message for the enter. Both are built with the same
            // Localize calls so the test does not depend on the exact text.
            Send(button, ExecuteEvents.selectHandler);
            Send(button, ExecuteEvents.pointerEnterHandler);

            string[] log = UnityHost.Log.ToArray();
            Assert.Contains(log, line => line.Contains(DabLocKey.log_state_changed.Localize("Button", DAState.Idle, DAState.Forward)));
            Assert.Contains(log, line => line.Contains(DabLocKey.log_pointer_event_select_guard.Localize("Button", DAPointerEvent.OnPointerEnter)));
        }
    }
}
