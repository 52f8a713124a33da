// Stand-in only, no Unity counterpart: what the host program and the tests use to drive the Unity stand-in (see the host API).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class UnityHost
    {
        public static bool VirtualClock { get; set; }

        public static float FixedDeltaTime { get; set; } = 1f / 60f;

        public static bool QuitRequested { get; set; }

        // What Application.isPlaying answers: true in play mode (every run); a test may set false to act as the editor outside it.
        public static bool Playing { get; set; } = true;

        public static Action<string> Print { get; set; } = Console.WriteLine;

        public static List<string> Log { get; } = new List<string>();

        public static bool Quiet { get; set; }

        private static readonly Dictionary<Assembly, MethodInfo[]> StaticResets = new Dictionary<Assembly, MethodInfo[]>();

        public static string ResourcesPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        public static IReadOnlyCollection<string> SceneNames => SceneManager.RegisteredNames;

        // The active scene's roots, then the DontDestroyOnLoad roots, in sibling order.
        public static IEnumerable<GameObject> RootObjects
        {
            get
            {
                var roots = new List<GameObject>(PlayerLoop.ActiveScene.Roots);
                roots.AddRange(PlayerLoop.DontDestroyScene.Roots);
                return roots;
            }
        }

        // Destroys every object at once and clears the loop's state; registered scenes and the configuration stay.
        public static void Reset()
        {
            PlayerLoop.Reset();
            ResetStatics();
            lock (Log)
            {
                Log.Clear();
            }

            QuitRequested = false;
            Application.isFocused = true;
            Playing = true;
        }

        // A new play session in the same process, as Unity's Enter Play Mode without a domain reload: it runs every
        // [RuntimeInitializeOnLoadMethod(SubsystemRegistration)] method, where scripts reset their static state.
        private static void ResetStatics()
        {
            const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            string stubs = typeof(UnityHost).Assembly.GetName().Name;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == stubs)))
            {
                if (!StaticResets.TryGetValue(assembly, out MethodInfo[] methods))
                {
                    methods = assembly.GetTypes().SelectMany(t => t.GetMethods(Statics))
                        .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.SubsystemRegistration)
                        .ToArray();
                    StaticResets[assembly] = methods;
                }

                foreach (MethodInfo method in methods)
                {
                    method.Invoke(null, null);
                }
            }
        }

        public static void Configure(RuntimePlatform platform, string persistentDataPath, int screenWidth, int screenHeight)
        {
            Application.platform = platform;
            Directory.CreateDirectory(persistentDataPath);
            Application.persistentDataPath = Path.GetFullPath(persistentDataPath);
            Screen.width = screenWidth;
            Screen.height = screenHeight;
        }

        public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);

        public static void LoadScene(string name) => SceneManager.LoadScene(name);

        public static void Step() => PlayerLoop.Step();

        // Runs frames until that much time passed; the real clock sleeps about a frame between them.
        public static void RunFor(float seconds)
        {
            double end = Time.realtimeSinceStartupAsDouble + seconds;
            while (Time.realtimeSinceStartupAsDouble < end - 1e-9)
            {
                Step();
                if (!VirtualClock)
                {
                    double left = end - Time.realtimeSinceStartupAsDouble;
                    Thread.Sleep(TimeSpan.FromSeconds(Math.Clamp(left, 0.0, 1.0 / 60.0)));
                }
            }
        }

        public static void PressKey(KeyCode key) => Input.PressKey(key);

        // The app loses or gets back the focus, as a phone app sent to the background and back: Unity sends
        // OnApplicationFocus and OnApplicationPause to every script and raises Application.focusChanged.
        public static void SetFocus(bool focused)
        {
            PlayerLoop.Broadcast("OnApplicationFocus", focused);
            PlayerLoop.Broadcast("OnApplicationPause", !focused);
            Application.RaiseFocusChanged(focused);
        }

        // The system warns that memory runs low: Application.lowMemory.
        public static void RaiseLowMemory() => Application.RaiseLowMemory();

        public static void SetMouse(Vector2 position, bool held) => Input.SetMouse(position, held);

        public static void SetTouches(params Touch[] touches) => Input.SetTouches(touches);
    }
}
