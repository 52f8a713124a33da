/*
 * Drives one simulated run of the app inside the host. Start resets process-wide state left by an
 * earlier session, configures platform, data path and screen, installs or removes the simulated
 * device, starts the local servers and the donation relay, and sets the HTTP map variable to point
 * at them before loading the scene. Run takes one text command at a time and turns it into input
 * events, clock advances or changes to the simulated world, usually followed by stepped frames.
 * Only one session is active at a time: starting another stops the previous one, and Stop resets
 * Bluetooth and gives back what the session set up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Quarira.Stubs.Device;
using Quarira.Stubs.Servers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UIDocument = UnityEngine.UIElements.UIDocument;

namespace Quarira.Host
{
    // Does Unity's part for one run: configures the stand-in, loads the scene and carries out the user's commands.
    public sealed class HostSession
    {
        /// <summary>
        /// Environment variable holding semicolon-joined map entries of the local servers.
        /// </summary>
        private const string HttpMapVariable = "QUARIRA_HTTP_MAP";

        /// <summary>
        /// The session most recently started and not yet stopped; the static DonationRelay property
        /// reads it.
        /// </summary>
        private static HostSession active;

        private FeedbackServer feedbackServer;
        private FirmwareReleaseServer firmwareServer;
        private OtaVersionServer otaServer;
        private DonationRelayServer donationRelay;
        /// <summary>
        /// The exact value this session wrote to the map variable, or null when the variable was
        /// already set; Stop uses it so that it removes only its own value.
        /// </summary>
        private string ownHttpMap;
        /// <summary>
        /// The object the simulated pointer rests on between commands, so enter and exit events
        /// fire only when the target changes.
        /// </summary>
        private GameObject hovered;

        public HostOptions Options { get; private set; }

        // The local feedback endpoint of this session (what the app posted to it).
        public FeedbackServer Feedback => feedbackServer;

        // The local donation relay of the running session (the Tiltify scene's config points at it).
        public static DonationRelayServer DonationRelay => active?.donationRelay;

        public static HostSession Start(HostOptions options, bool virtualClock)
        {
            // A missing scene name is looked up as an empty string.
            Scenes.SceneDefinition scene = Scenes.Find(options.Scene ?? string.Empty);
            if (scene == null)
            {
                throw new ArgumentException("unknown scene '" + options.Scene + "'");
            }

            // Stops any earlier session, which releases its servers and map entry, before the host
            // is reset.
            active?.Stop();
            UnityHost.Reset();

            // A launch starts with no device metadata being read (a session stopped mid-read leaves its phase open in this static).
            typeof(QuariraDeviceBootstrapCoordinator).GetField("activeCriticalMetadataPhaseCount", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0);
            // ...and reads the cartridge cache from its own PlayerPrefs, as a new process does (a stopped session leaves it loaded in statics).
            typeof(CartridgeDataCache).GetField("loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            UnityHost.VirtualClock = virtualClock;
            // The simulated device's flash file is kept under this path, so device state carries
            // over between runs that use the same path.
            string dataPath = options.DataPath ?? Path.Combine(Path.GetTempPath(), "quarira-data");
            // Command-line values win; a width or height of 0 falls back to the scene's size.
            UnityHost.Configure(
                options.Platform ?? scene.Platform,
                dataPath,
                options.ScreenWidth > 0 ? options.ScreenWidth : scene.Width,
                options.ScreenHeight > 0 ? options.ScreenHeight : scene.Height);
            // Each session starts with Bluetooth on, whatever the last bluetooth command left.
            BleApi.BluetoothEnabled = true;
            if (options.NoDevice)
            {
                // With --no-device, the session starts with no device in reach; otherwise the
                // device is loaded from its flash file under the data path.
                SimulatedIonDevice.Remove();
            }
            else
            {
                SimulatedIonDevice.Install(DeviceFlashPath(dataPath));
            }

            // The local servers, reached through QUARIRA_HTTP_MAP unless the user set it.
            var session = new HostSession { Options = options, feedbackServer = FeedbackServer.Start(), firmwareServer = FirmwareReleaseServer.Start(null), otaServer = OtaVersionServer.Start(null), donationRelay = DonationRelayServer.Start() };
            // A map the user set is left alone, so their routing wins and ownHttpMap stays null.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(HttpMapVariable)))
            {
                // Entries are joined in the order feedback, firmware, then OTA; the donation relay
                // is not in the map and is reached through DonationRelay instead.
                session.ownHttpMap = session.feedbackServer.MapEntry + ";" + session.firmwareServer.MapEntry + ";" + session.otaServer.MapEntry;
                Environment.SetEnvironmentVariable(HttpMapVariable, session.ownHttpMap);
            }

            // Set before the scene loads, so code that runs during the load sees this session's
            // relay.
            active = session;
            Scenes.RegisterAll();
            UnityHost.LoadScene(scene.Name);
            return session;
        }

        // Ends the session: Bluetooth back on, stops the local servers and takes back the QUARIRA_HTTP_MAP it set.
        public void Stop()
        {
            BleApi.BluetoothEnabled = true;
            feedbackServer?.Stop();
            firmwareServer?.Stop();
            otaServer?.Stop();
            donationRelay?.Stop();
            feedbackServer = null;
            firmwareServer = null;
            otaServer = null;
            donationRelay = null;
            // The variable is cleared only if it still holds this session's value, so a map
            // changed in the meantime is kept.
            if (ownHttpMap != null && Environment.GetEnvironmentVariable(HttpMapVariable) == ownHttpMap)
            {
                Environment.SetEnvironmentVariable(HttpMapVariable, null);
            }

            ownHttpMap = null;
            // Stopping a session that is no longer active leaves the newer active session in
            // place.
            if (active == this)
            {
                active = null;
            }
        }

        // Runs one command line; false once the session should end.
        public bool Run(string line)
        {
            // Null and blank lines do nothing and keep the session going.
            string trimmed = (line ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                return true;
            }

            // Splits only at the first space; for example, "type Name Field hi" gives the command
            // "type" and the argument "Name Field hi".
            string[] parts = trimmed.Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            switch (parts[0])
            {
                case "wait":
                    // The number is parsed with the invariant culture, so "0.5" reads the same in
                    // every locale.
                    UnityHost.RunFor(float.Parse(argument, CultureInfo.InvariantCulture));
                    break;
                case "click":
                    Click(argument);
                    break;
                case "type":
                    // A name with spaces is quoted: type "Name Field" TEXT
                    int nameEnd = argument.StartsWith("\"") ? argument.IndexOf('"', 1) : argument.IndexOf(' ');
                    if (nameEnd < 0)
                    {
                        // With no space, the whole argument is the name and the text is empty,
                        // which clears the field.
                        nameEnd = argument.Length;
                    }

                    string fieldName = argument.Substring(0, nameEnd).Trim('"');
                    string text = nameEnd + 1 < argument.Length ? argument.Substring(nameEnd + 1).Trim() : string.Empty;
                    Type(fieldName, text);
                    break;
                case "hold":
                    // hold NAME SECONDS: presses the object, keeps it pressed while frames run, then lets go.
                    int split = argument.LastIndexOf(' ');
                    Hold(argument.Substring(0, split).Trim('"'), float.Parse(argument.Substring(split + 1), CultureInfo.InvariantCulture));
                    break;
                case "drag":
                    // drag NAME DX DY: presses the object where it stands, draws the pointer DX, DY pixels over a few frames, lets go.
                    string[] drag = argument.Split(' ');
                    // The last two tokens are DX and DY, and the rest is joined back into the
                    // name; for example, "Slider Handle 100 0" drags "Slider Handle" by (100, 0).
                    Drag(string.Join(" ", drag.Take(drag.Length - 2)).Trim('"'), new Vector2(
                        float.Parse(drag[drag.Length - 2], CultureInfo.InvariantCulture), float.Parse(drag[drag.Length - 1], CultureInfo.InvariantCulture)));
                    break;
                case "file":
                    // The path the next file dialog picks (SimpleFileBrowser stand-in); "file" alone cancels it.
                    SimpleFileBrowser.FileBrowser.AnswerPath = argument.Length > 0 ? argument : null;
                    break;
                case "key":
                    // Key names are matched without regard to case; one frame is stepped after the
                    // press.
                    UnityHost.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), argument, true));
                    UnityHost.Step();
                    break;
                case "bluetooth":
                    // Any argument other than "off", including none, turns Bluetooth on.
                    BleApi.BluetoothEnabled = argument != "off";
                    break;
                case "swipe":
                    Swipe(argument);
                    break;
                case "device":
                    SwitchDevice(argument);
                    break;
                case "screen":
                    UnityHost.Print(Screen());
                    break;
                case "focus":
                    // Only "off" takes focus away; anything else gives it back.
                    UnityHost.SetFocus(argument != "off");
                    UnityHost.Step();
                    break;
                case "lowmemory":
                    UnityHost.RaiseLowMemory();
                    UnityHost.Step();
                    break;
                case "device-error":
                    // The simulated device reports these status codes (none: it clears them).
                    if (SimulatedIonDevice.Current != null)
                    {
                        // For example, "3 7" sets the codes {3, 7} and an empty argument sets
                        // none; without a device the command does nothing.
                        SimulatedIonDevice.Current.ErrorStatus = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .Select(code => byte.Parse(code, CultureInfo.InvariantCulture)).ToArray();
                    }

                    break;
                case "donate":
                    // donate AMOUNT NAME: the local relay pushes one donation to the clients following it.
                    string[] donation = argument.Split(new[] { ' ' }, 2);
                    // The amount is parsed with the invariant culture, and the donor name defaults
                    // to "Anonymous".
                    int reached = donationRelay.Donate(decimal.Parse(donation[0], CultureInfo.InvariantCulture), donation.Length > 1 ? donation[1] : "Anonymous");
                    UnityHost.Print("relay: donation " + donation[0] + " USD sent to " + reached + " client(s)");
                    UnityHost.Step();
                    break;
                case "firmware-server":
                    // The firmware release server's state: up, down or corrupt (downloads fail their SHA-256 check).
                    if (firmwareServer != null && Enum.TryParse(argument, true, out FirmwareReleaseServer.State state))
                    {
                        firmwareServer.Mode = state;
                    }
                    else
                    {
                        UnityHost.Print("firmware-server: up, down or corrupt");
                    }

                    break;
                case "quit":
                    return false;
                default:
                    UnityHost.Print("unknown command: " + parts[0] + " (wait, click, type, hold, drag, file, key, swipe, bluetooth, device, screen, focus, lowmemory, device-error, firmware-server, donate, quit)");
                    break;
            }

            // Apart from quit, the session also ends when the app itself asked to quit while the
            // command ran.
            return !UnityHost.QuitRequested;
        }

        public void Click(string name)
        {
            // A click is a hold of zero seconds, so no frames run between the press and the
            // release.
            Hold(name, 0f);
        }

        public void Hold(string name, float seconds)
        {
            GameObject target = FindActive(name);
            // The UI Toolkit view is tried only when no GameObject matches the name.
            if (target == null && UiToolkitView.Click(name))
            {
                UnityHost.Step();
                return;
            }

            if (target == null)
            {
                UnityHost.Print("click: no active object named " + name);
                return;
            }

            // The position stays at the origin, because handlers are reached through the hierarchy
            // and not by hit testing.
            var eventData = new PointerEventData(EventSystem.current) { position = Vector2.zero };

            // The pointer leaves what it was over and enters the target before pressing, as a mouse does.
            if (hovered != target)
            {
                if (hovered != null)
                {
                    ExecuteEvents.ExecuteHierarchy(hovered, eventData, ExecuteEvents.pointerExitHandler);
                }

                ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.pointerEnterHandler);
                hovered = target;
            }

            // The object that handled the press, or null when nothing in the hierarchy takes
            // pointer down.
            GameObject pressed = ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.pointerDownHandler);
            if (seconds > 0f)
            {
                UnityHost.RunFor(seconds);
            }

            // The click goes to the nearest click handler on the target or its parents, whatever
            // took the press.
            eventData.pointerPress = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.pointerUpHandler);
            // "does not take clicks" is printed only when neither a press handler nor a click
            // handler exists.
            if (eventData.pointerPress != null)
            {
                ExecuteEvents.Execute(eventData.pointerPress, eventData, ExecuteEvents.pointerClickHandler);
            }
            else if (pressed == null)
            {
                UnityHost.Print("click: " + name + " does not take clicks");
            }

            UnityHost.Step();
        }

        public void Drag(string name, Vector2 delta)
        {
            GameObject target = FindActive(name);
            if (target == null)
            {
                UnityHost.Print("drag: no active object named " + name);
                return;
            }

            // With no camera, the world position's x and y are used as screen pixels.
            Vector2 start = RectTransformUtility.WorldToScreenPoint(null, target.transform.position);
            var eventData = new PointerEventData(EventSystem.current) { position = start };
            ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.pointerDownHandler);
            ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.beginDragHandler);
            eventData.dragging = true;
            // Four moves, each after a frame: a delta of (100, 0) moves to +25, +50, +75, then
            // +100.
            for (int step = 1; step <= 4; step++)
            {
                UnityHost.Step();
                eventData.position = start + delta * (step / 4f);
                ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.dragHandler);
            }

            // Ends the drag before releasing, as a real release does; no click event is sent.
            eventData.dragging = false;
            ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.endDragHandler);
            ExecuteEvents.ExecuteHierarchy(target, eventData, ExecuteEvents.pointerUpHandler);
            UnityHost.Step();
        }

        // A finger drawn across the middle of the screen (left: right to left), a frame per touch phase.
        public void Swipe(string direction)
        {
            // With a width of 1000, "left" moves from 800 through 500 to 200; any other direction
            // moves from 200 to 800.
            float width = UnityEngine.Screen.width;
            float y = UnityEngine.Screen.height / 2f;
            float from = direction == "left" ? width * 0.8f : width * 0.2f;
            float to = direction == "left" ? width * 0.2f : width * 0.8f;
            foreach ((float x, TouchPhase phase) in new[] { (from, TouchPhase.Began), ((from + to) / 2f, TouchPhase.Moved), (to, TouchPhase.Ended) })
            {
                UnityHost.SetTouches(new Touch { fingerId = 0, position = new Vector2(x, y), phase = phase });
                UnityHost.Step();
            }

            // Clears the touches and steps one more frame, so input no longer reports the finger.
            UnityHost.SetTouches();
            UnityHost.Step();
        }

        // The user switches the simulated device off (out of reach) or on again (with what its flash kept), or a second ION comes in reach.
        public void SwitchDevice(string state)
        {
            // "on" while a device is in reach and any unknown state only step a frame.
            if (state == "off")
            {
                SimulatedIonDevice.Remove();
            }
            else if (state == "on" && SimulatedIonDevice.Current == null)
            {
                // The device comes back from the flash file under the app's persistent data path,
                // with whatever that file kept.
                SimulatedIonDevice.Install(DeviceFlashPath(UnityEngine.Application.persistentDataPath));
            }
            else if (state == "second")
            {
                SimulatedIonDevice.InstallSecond();
            }

            UnityHost.Step();
        }

        private static string DeviceFlashPath(string dataPath)
        {
            // One flash file per data directory.
            return Path.Combine(dataPath, "simulated-ion-device.json");
        }

        public void Type(string name, string text)
        {
            GameObject target = FindActive(name);
            // The input field may sit on a child, but the slider and scrollbar must be on the
            // object itself; the input field is tried first.
            TMP_InputField tmpField = target != null ? target.GetComponentInChildren<TMP_InputField>() : null;
            Slider slider = target != null ? target.GetComponent<Slider>() : null;
            Scrollbar scrollbar = target != null ? target.GetComponent<Scrollbar>() : null;
            if (tmpField != null)
            {
                tmpField.text = text;
                // Fires onEndEdit as if the user had finished editing, so the app handles the new
                // text.
                tmpField.onEndEdit.Invoke(tmpField.text);
            }
            else if (slider != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                // A slider dragged to that value (one that is not interactable does not move).
                if (slider.IsInteractable())
                {
                    slider.value = value;
                }
            }
            else if (scrollbar != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float position))
            {
                // A scrollbar dragged to that value.
                scrollbar.value = position;
            }
            else
            {
                UnityHost.Print("type: no input field named " + name);
            }

            UnityHost.Step();
        }

        // The active object with that exact name, or at that hierarchy path ("Canvas/Panel/Button"); else the first
        // active text showing exactly that (rows that share one name differ in what they show). "NAME#N" is the Nth
        // (from 0) of them, as rows built from one prefab share one name.
        public static GameObject FindActive(string nameOrPath)
        {
            int mark = nameOrPath.LastIndexOf('#');
            int index = 0;
            // "Row#2" looks for match 2 of "Row". A suffix that is not plain digits, such as "#x"
            // or "#-1", stays part of the name, and a "#" at the start is never a suffix.
            if (mark > 0 && int.TryParse(nameOrPath.Substring(mark + 1), NumberStyles.None, CultureInfo.InvariantCulture, out index))
            {
                nameOrPath = nameOrPath.Substring(0, mark);
            }

            // Matches are collected depth-first, root by root.
            var found = new List<GameObject>();
            foreach (GameObject root in UnityHost.RootObjects)
            {
                FindActive(root.transform, nameOrPath, root.name, found);
            }

            if (found.Count > 0)
            {
                // Once any object matches by name, the text search is skipped, so an index past
                // the end returns null.
                return found.ElementAtOrDefault(index);
            }

            // Fallback: active text components whose text equals the argument exactly, with case
            // counted.
            foreach (GameObject root in UnityHost.RootObjects)
            {
                foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>())
                {
                    if (text.gameObject.activeInHierarchy && text.text == nameOrPath)
                    {
                        found.Add(text.gameObject);
                    }
                }
            }

            return found.ElementAtOrDefault(index);
        }

        private static void FindActive(Transform node, string nameOrPath, string path, List<GameObject> found)
        {
            // An inactive object hides its whole subtree.
            if (!node.gameObject.activeInHierarchy)
            {
                return;
            }

            // Paths begin with the root's name, such as "Canvas/Panel/Button"; a node that matches
            // both by name and by path is still added once.
            if (node.name == nameOrPath || path == nameOrPath)
            {
                found.Add(node.gameObject);
            }

            for (int i = 0; i < node.childCount; i++)
            {
                Transform child = node.GetChild(i);
                FindActive(child, nameOrPath, path + "/" + child.name, found);
            }
        }

        // What a person would see: the active objects showing text, input, toggle, slider or image state, indented by depth.
        public static string Screen()
        {
            var output = new StringBuilder();
            foreach (GameObject root in UnityHost.RootObjects)
            {
                AppendVisible(root.transform, 0, output);
            }

            // The trailing newline is removed; the result is empty when nothing shows any state.
            return output.ToString().TrimEnd('\n');
        }

        private static void AppendVisible(Transform node, int depth, StringBuilder output)
        {
            if (!node.gameObject.activeInHierarchy)
            {
                return;
            }

            string state = DescribeState(node.gameObject);
            if (state != null)
            {
                // Indented by two spaces per level; at depth 2, "    Title: \"Hello\"".
                output.Append(' ', depth * 2).Append(node.name).Append(": ").Append(state).Append('\n');
            }

            UIDocument document = node.GetComponent<UIDocument>();
            if (document != null)
            {
                // UI Toolkit elements are listed one level below the object that holds their
                // document.
                UiToolkitView.Append(document, depth + 1, output);
            }

            // Children are visited even when the node itself showed nothing.
            for (int i = 0; i < node.childCount; i++)
            {
                AppendVisible(node.GetChild(i), depth + 1, output);
            }
        }

        /// <summary>
        /// The first match wins, in this order: input field, text, legacy text, toggle, slider,
        /// button, filled image, then sprite image. A button therefore shows as [button], and its
        /// label shows on the child object that holds the text.
        /// </summary>
        private static string DescribeState(GameObject gameObject)
        {
            var input = gameObject.GetComponent<TMP_InputField>();
            if (input != null)
            {
                // An input field is shown even when it is empty.
                return "[input] \"" + input.text + "\"";
            }

            var text = gameObject.GetComponent<TMP_Text>();
            if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
            {
                return "\"" + text.text + "\"";
            }

            var legacyText = gameObject.GetComponent<Text>();
            if (legacyText != null && legacyText.enabled && !string.IsNullOrEmpty(legacyText.text))
            {
                return "\"" + legacyText.text + "\"";
            }

            var toggle = gameObject.GetComponent<Toggle>();
            if (toggle != null)
            {
                return "[toggle " + (toggle.isOn ? "on" : "off") + "]";
            }

            var slider = gameObject.GetComponent<Slider>();
            if (slider != null)
            {
                // For example, 0.5 prints "[slider 0.5]" and 1 prints "[slider 1]"; a slider that
                // is not interactable adds ", disabled".
                return "[slider " + slider.value.ToString("0.##", CultureInfo.InvariantCulture) + (slider.interactable ? "]" : ", disabled]");
            }

            var button = gameObject.GetComponent<Button>();
            if (button != null)
            {
                return button.interactable ? "[button]" : "[button, disabled]";
            }

            var image = gameObject.GetComponent<Image>();
            // A filled image shows its fill and another image shows its sprite name; disabled
            // images and images without a sprite show nothing.
            if (image != null && image.enabled && image.type == Image.Type.Filled)
            {
                return "[image fill " + image.fillAmount.ToString("0.##", CultureInfo.InvariantCulture) + "]";
            }

            if (image != null && image.enabled && image.sprite != null)
            {
                return "[image " + image.sprite.name + "]";
            }

            return null;
        }
    }
}
