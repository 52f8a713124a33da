/*
 * Builds the Taltelio scene in code: the connection and catalog objects, a canvas with an event
 * system, then three controllers (runtime, cutscene director, main menu), each filled through
 * SetFields from a dictionary of private field names and values. The runtime's dictionary is built
 * in full first, so its fill image can be switched to Filled before the assignment. The menu
 * controller is handed that same runtime instance. Every key must match a non-public instance
 * field of the receiving class, or the build stops with an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Quarira.Host.SceneBuilder;

namespace Quarira.Host
{
    // Scene Taltelio: the main menu over the game view, the runtime controller with the shipped case
    // (Resources/Taltelio: the case, its rooms and scent profiles), the cutscene director, the device connection and the catalog.
    public static partial class Scenes
    {
        private const string TaltelioGame = "Canvas/Game";
        private const string TaltelioMenu = "Canvas/Main Menu";
        /// <summary>
        /// Built from the game path, so the terminal panel sits inside the game view at
        /// "Canvas/Game/Terminal Panel".
        /// </summary>
        private const string TaltelioTerminal = TaltelioGame + "/Terminal Panel";

        /// <summary>
        /// Registered as the Build action of the "Taltelio" entry in Scenes.All.
        /// </summary>
        private static void BuildTaltelio()
        {
            // These two objects are created before the canvas and controllers, so they already
            // exist when the rest of the scene is built.
            new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
            new GameObject("OdorCatalogDatabase").AddComponent<OdorCatalogDatabase>();
            Ui("Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            AddEventSystem();

            // The game view: the room picture with its hotspot layer, the nose, the navigation zones, the actions, texts, meter and end panel.
            var runtime = new GameObject("Taltelio Runtime").AddComponent<TaltelioTrailRuntimeController>();
            // Each value must be assignable to the field of the same name, because
            // FieldInfo.SetValue throws ArgumentException otherwise. Resources.LoadAll returns
            // arrays, so ToList turns the room and scent libraries into Lists. The dictionary's
            // entries are evaluated in order, so every Ui and TaltelioButton call runs here,
            // before any field is set.
            var fields = new Dictionary<string, object>
            {
                ["caseData"] = Resources.Load<TaltelioCaseData>("Taltelio/TaltelioCase"),
                ["roomLibrary"] = Resources.LoadAll<TaltelioRoomData>("Taltelio/Rooms").ToList(),
                ["scentProfileLibrary"] = Resources.LoadAll<TaltelioScentProfileData>("Taltelio/Scents").ToList(),
                ["startCaseOnStart"] = false,
                ["roomBackgroundImage"] = Ui<Image>(TaltelioGame + "/Room Background"),
                ["hotspotLayer"] = Ui(TaltelioGame + "/Room Background/Hotspots").transform,
                ["focusReticleRoot"] = Ui(TaltelioGame + "/Focus Area/Nose", typeof(Image)),
                ["backButton"] = TaltelioButton(TaltelioGame + "/Back Zone"),
                ["leftButton"] = TaltelioButton(TaltelioGame + "/Left Zone"),
                ["rightButton"] = TaltelioButton(TaltelioGame + "/Right Zone"),
                ["sniffButton"] = TaltelioButton(TaltelioGame + "/Sniff Button"),
                ["chooseButton"] = TaltelioButton(TaltelioGame + "/Choose Button"),
                ["targetScentButton"] = TaltelioButton(TaltelioGame + "/Target Scent Button", "Target Scent"),
                ["restartButton"] = TaltelioButton(TaltelioGame + "/Restart Button", "Restart"),
                ["debugHotspotToggle"] = Ui<Toggle>(TaltelioGame + "/Debug Hotspots Toggle"),
                ["titleText"] = Ui<TextMeshProUGUI>(TaltelioGame + "/Title Text"),
                ["introText"] = Ui<TextMeshProUGUI>(TaltelioGame + "/Intro Text"),
                ["selectedPathText"] = Ui<TextMeshProUGUI>(TaltelioGame + "/Selected Path Text"),
                ["statusText"] = Ui<TextMeshProUGUI>(TaltelioGame + "/Status Text"),
                ["counterText"] = Ui<TextMeshProUGUI>(TaltelioGame + "/Counter Text"),
                ["escapeMeterRoot"] = Ui(TaltelioGame + "/Escape Meter"),
                ["escapeMeterFillImage"] = Ui<Image>(TaltelioGame + "/Escape Meter/Fill"),
                ["escapeMeterHandleTransform"] = Ui(TaltelioGame + "/Escape Meter/Handle", typeof(Image)).transform,
                ["escapeMeterHandleImage"] = Ui<Image>(TaltelioGame + "/Escape Meter/Handle"),
                ["terminalPanel"] = Ui(TaltelioTerminal),
                ["terminalTitleText"] = Ui<TextMeshProUGUI>(TaltelioTerminal + "/Terminal Title"),
                ["terminalBodyText"] = Ui<TextMeshProUGUI>(TaltelioTerminal + "/Terminal Body"),
                ["terminalRestartButton"] = TaltelioButton(TaltelioTerminal + "/Terminal Restart Button", "Play Again"),
            };
            ((Image)fields["escapeMeterFillImage"]).type = Image.Type.Filled;
            // This runs after the fill image's type is set, so the field receives an Image that is
            // already Filled.
            SetFields(runtime, fields);

            // The intro cutscene's panel, shown by the director while it plays.
            SetFields(new GameObject("Cutscene Director").AddComponent<TaltelioCutsceneDirector>(), new Dictionary<string, object>
            {
                ["cutsceneRoot"] = Ui("Canvas/Cutscene"),
                ["lineText"] = Ui<TextMeshProUGUI>("Canvas/Cutscene/Cutscene Line"),
            });

            // The main menu over the game: Play, the hidden Debug Play, Difficulty, Scan and the detected devices.
            GameObject menu = Ui(TaltelioMenu);
            // The controller is added to the menu object itself, so menuRoot and the controller's
            // own GameObject are the same object.
            SetFields(menu.AddComponent<TaltelioTrailMainMenuController>(), new Dictionary<string, object>
            {
                ["runtimeController"] = runtime,
                ["menuRoot"] = menu,
                ["playButton"] = TaltelioButton(TaltelioMenu + "/Play Button", "Play"),
                ["debugPlayButton"] = TaltelioButton(TaltelioMenu + "/Debug Play Button", "Debug Play"),
                ["difficultyButton"] = TaltelioButton(TaltelioMenu + "/Difficulty Button"),
                ["difficultyLabel"] = Ui<TextMeshProUGUI>(TaltelioMenu + "/Difficulty Button/Label"),
                ["scanButton"] = TaltelioButton(TaltelioMenu + "/Scan Button", "Scan"),
                ["statusText"] = Ui<TextMeshProUGUI>(TaltelioMenu + "/Menu Status Text"),
                ["devicesPanelRoot"] = Ui(TaltelioMenu + "/Devices Panel"),
                ["deviceListContent"] = Ui(TaltelioMenu + "/Devices Panel/Device List").transform,
                ["devicesHeaderText"] = Ui<TextMeshProUGUI>(TaltelioMenu + "/Devices Panel/Devices Header"),
            });
        }

        // A button with its child label (the code writes navigation zone and action labels itself).
        private static Button TaltelioButton(string path, string text = "")
        {
            // The label is written before the button object gets its components. With the default
            // empty text, the navigation zones, Sniff, Choose and Difficulty start with no label
            // text.
            Ui<TextMeshProUGUI>(path + "/Label").text = text;
            // The Image gives the GraphicRaycaster a graphic to hit, so the Button can receive
            // pointer clicks.
            return Ui(path, typeof(Image), typeof(Button)).GetComponent<Button>();
        }

        // The [SerializeField] values the scene file holds.
        private static void SetFields(Component target, Dictionary<string, object> values)
        {
            // Fields are set in the dictionary's insertion order, one reflection lookup per key.
            foreach (KeyValuePair<string, object> value in values)
            {
                // GetField with Instance and NonPublic finds only non-public instance fields
                // visible on the runtime type. For a misspelled or public field it returns null,
                // and the chained SetValue throws NullReferenceException, which ends the scene
                // build.
                target.GetType().GetField(value.Key, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value.Value);
            }
        }
    }
}
