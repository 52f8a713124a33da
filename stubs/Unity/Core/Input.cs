// Stand-in for UnityEngine's Input (Unity does not run here): the state the host or a test sets, taken over at the start of each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly object s_Lock = new object();
        private static readonly HashSet<KeyCode> s_PendingKeys = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Keys = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_PreviousKeys = new HashSet<KeyCode>();
        private static Vector2 s_PendingMouse;
        private static bool s_PendingHeld;
        private static Vector3 s_Mouse;
        private static bool s_Held;
        private static bool s_PreviousHeld;
        private static Touch[] s_PendingTouches = new Touch[0];
        private static Touch[] s_Touches = new Touch[0];

        public static Vector3 mousePosition => s_Mouse;

        /// <summary>
        /// Always zero in this stub, whereas Unity reports how far the scroll wheel moved this
        /// frame.
        /// </summary>
        public static Vector2 mouseScrollDelta => Vector2.zero;

        public static bool mousePresent => !Application.isMobilePlatform;

        public static bool touchSupported => Application.isMobilePlatform;

        public static bool multiTouchEnabled { get; set; } = true;

        public static int touchCount => s_Touches.Length;

        public static Touch[] touches => (Touch[])s_Touches.Clone();

        public static bool anyKey => s_Keys.Count > 0 || s_Held;

        public static bool anyKeyDown => GetMouseButtonDown(0) || !s_Keys.IsSubsetOf(s_PreviousKeys);

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= s_Touches.Length)
            {
                throw new ArgumentException("Index out of bounds.");
            }

            return s_Touches[index];
        }

        /// <summary>
        /// Only button 0 (the left button) is tracked in this stub, so buttons 1 and 2 are always
        /// false here, unlike Unity, which reports them; GetMouseButtonDown, GetMouseButtonUp and
        /// anyKeyDown share this limit.
        /// </summary>
        public static bool GetMouseButton(int button) => button == 0 && s_Held;

        public static bool GetMouseButtonDown(int button) => button == 0 && s_Held && !s_PreviousHeld;

        public static bool GetMouseButtonUp(int button) => button == 0 && !s_Held && s_PreviousHeld;

        public static bool GetKey(KeyCode key) => key == KeyCode.Mouse0 ? GetMouseButton(0) : s_Keys.Contains(key);

        public static bool GetKeyDown(KeyCode key) => key == KeyCode.Mouse0 ? GetMouseButtonDown(0) : s_Keys.Contains(key) && !s_PreviousKeys.Contains(key);

        public static bool GetKeyUp(KeyCode key) => key == KeyCode.Mouse0 ? GetMouseButtonUp(0) : !s_Keys.Contains(key) && s_PreviousKeys.Contains(key);

        // The default input manager's "Vertical" button: the up and down arrows (and W/S).
        public static bool GetButtonUp(string buttonName) => buttonName == "Vertical" &&
            (GetKeyUp(KeyCode.UpArrow) || GetKeyUp(KeyCode.DownArrow) || GetKeyUp(KeyCode.W) || GetKeyUp(KeyCode.S));

        /// <summary>
        /// Always 0 in this stub whatever keys are held, unlike Unity, which reads the axes set up
        /// in the input manager; GetAxisRaw below does the same.
        /// </summary>
        public static float GetAxis(string axisName) => 0f;

        public static float GetAxisRaw(string axisName) => 0f;

        internal static void PressKey(KeyCode key)
        {
            lock (s_Lock)
            {
                s_PendingKeys.Add(key);
            }
        }

        internal static void SetMouse(Vector2 position, bool held)
        {
            lock (s_Lock)
            {
                s_PendingMouse = position;
                s_PendingHeld = held;
            }
        }

        internal static void SetTouches(Touch[] touches)
        {
            lock (s_Lock)
            {
                s_PendingTouches = touches ?? new Touch[0];
            }
        }

        // Pressed keys last one frame; mouse and touches stay as last set.
        internal static void NextFrame()
        {
            lock (s_Lock)
            {
                s_PreviousKeys = s_Keys;
                s_Keys = new HashSet<KeyCode>(s_PendingKeys);
                s_PendingKeys.Clear();
                s_PreviousHeld = s_Held;
                s_Held = s_PendingHeld;
                s_Mouse = s_PendingMouse;
                s_Touches = s_PendingTouches;
            }
        }

        internal static void Reset()
        {
            lock (s_Lock)
            {
                s_PendingKeys.Clear();
                s_Keys = new HashSet<KeyCode>();
                s_PreviousKeys = new HashSet<KeyCode>();
                s_PendingMouse = Vector2.zero;
                s_Mouse = Vector3.zero;
                s_PendingHeld = s_Held = s_PreviousHeld = false;
                s_PendingTouches = s_Touches = new Touch[0];
            }
        }
    }
}
