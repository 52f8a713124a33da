/*
 * Builds the desktop scene's hierarchy in code through the SceneBuilder helpers. Build makes the
 * Canvas, the event system and the scene managers. It then walks three path tables so that the
 * objects the setup flow, the "Almost there" screen and the Home screen look up by path exist,
 * each with the components listed. After that it adds the per-channel gauge rows, the game-link
 * bridge, the Home and setup controllers and the calibration pages, and fills private inspector
 * fields by reflection through SetSerialized. Order matters: an object must be built before it is
 * found or handed to a field, and the two non-setup screens are deactivated last.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MPUIKIT;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Quarira.Host.SceneBuilder;

namespace Quarira.Host
{
    // Scene "Desktop": the desktop app's Canvas with the setup flow (DesktopSetupFlowController), the "Almost there"
    // screen and the Home screen (DesktopHomeScreenController, its tabs and cards), plus the scene's managers.
    // Paths are the ones the code finds by name; everything else (detected-device list, assembly guide controls,
    // borders, bell icon, Preferences screen, Scent Lab cards) the code builds itself.
    public static partial class Scenes
    {
        /// <summary>
        /// Entry point for this scene in the partial Scenes class; all the work is done in
        /// DesktopScene.Build.
        /// </summary>
        private static void BuildDesktop()
        {
            DesktopScene.Build();
        }

        // Helpers kept in their own class so that other scenes' builders may use the same names.
        private static class DesktopScene
        {
            /// <summary>
            /// Root names are full paths from the scene root, and each table entry below is
            /// appended to one of them with a "/" separator, as in SetupRoot + "/" + path.
            /// </summary>
            private const string SetupRoot = "Canvas/Desktop Screen Set Up";
            /// <summary>
            /// The trailing space is part of the object name; dropping it would stop the path from
            /// matching the name the code looks for.
            /// </summary>
            private const string AlmostThereRoot = "Canvas/Desktop Screen Set Up 16 Almost ";
            private const string HomeRoot = "Canvas/Desktop Screen Home Screen - Uni";
            /// <summary>
            /// The calibration pages live under this root and are reached only through
            /// BuildDesktopCalibration, not through a path table.
            /// </summary>
            private const string CalibrationRoot = "Canvas/Desktop Calibration Flow";

            /// <summary>
            /// Shorthands for the component types the tables repeat. An entry with Type.EmptyTypes
            /// asks for an object with no extra component, only so that the path exists for a
            /// lookup or as a parent of deeper entries.
            /// </summary>
            private static readonly Type TextType = typeof(Text);
            private static readonly Type TmpType = typeof(TextMeshProUGUI);
            private static readonly Type ButtonType = typeof(Button);

            // Setup flow: paths relative to the DesktopSetupFlowController object (CacheReferences), with the components read.
            private static readonly (string Path, Type[] Components)[] DesktopSetupObjects =
            {
                ("Container Primary/Content Primary/Content Body/Texts/Text Title", new[] { TextType }),
                ("Container Primary/Content Primary/Content Body/Texts/Text Description", new[] { TextType }),
                ("Container Primary/Content Primary/Content Body/Actions Secondary/Link Secondary Assembly/Link/Text Link", new[] { TextType }),
                ("Container Primary/Content Primary/Actions Primary Input/fld - Name Device", new[] { typeof(Image), typeof(TMP_InputField) }),
                ("Container Primary/Content Primary/Actions Primary Input/btn - Onwards", new[] { ButtonType }),
                ("Container Primary/Content Primary/Buttons Primary Actions 2 Button/btn - Primary Grant Permission (", new[] { ButtonType }),
                ("Container Primary/Content Primary/Buttons Primary Actions 2 Button/btn - Secondary Skip", new[] { ButtonType }),
                ("Container Primary/Content Primary/btn - Primary Connect Quarira", new[] { ButtonType }),
                ("Container Primary/Content Primary/btn - Primary Connect Quarira/Text", new[] { TextType }),
                ("Container Primary/Content Primary/btn - Primary Proceed DFU", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Primary/Content Body/Text Body", new[] { TextType }),
                ("Container Primary/Content Secondary/Content Primary/Content Body/Text Description", new[] { TextType }),
                ("Container Primary/Content Secondary/Content Primary/Content Body/btn - Secondary Cancel", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Actions Primary/Actions Primary/btn - Primary Retry", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Body", Type.EmptyTypes),
                ("Container Primary/Content Secondary/Content Secondary", Type.EmptyTypes),
                ("Container Primary/Content Secondary/Actions Primary Connect/Actions Primary/btn - Primary Retry", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Actions Primary Connect/Actions Primary/btn - Secondary Contact Support", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Primary DFU Check/Content Body/btn - Secondary Cancel", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Firmware Update Available/Actions Button Group/btn - Button Secondary Maybe Lat", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Firmware Update Available/Actions Button Group/btn - Button Primary Update", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Firmware Update Available Serial/Actions Button Group/btn - Button Secondary Maybe Lat", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Downloading Firmware Upd", Type.EmptyTypes),
                ("Container Primary/Content Secondary/Content Updating Firmware DO NOT", Type.EmptyTypes),
                ("Container Primary/Content Secondary/Content Firmware Update Failed/Retry Firmware Update Actions/btn - Button Maybe Later", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Firmware Update Failed/Retry Firmware Update Actions/btn - Button Retry Firmware Upda", new[] { ButtonType }),
                ("Container Primary/Content Secondary/Content Firmware Update Complete", Type.EmptyTypes),
                ("Container Primary/Content Secondary/Content Restarting Device/Progress Bar/Bar", Type.EmptyTypes),
                ("Container Primary/Content Secondary/Content Quarira Connected", Type.EmptyTypes),
                ("Container Primary/OnBoardingProgressBarSlider", new[] { typeof(Slider) }),
                ("Container Modal 1 Button/Container Actions/Button Primary Turn BLE On", Type.EmptyTypes),
                ("Container Modal 1 Button/Container Actions/btn - Secondary No", new[] { ButtonType }),
                ("Container Modal 1 Button/Container Actions/btn - Secondary No/Text", new[] { TmpType }),
                ("Container Modal 2 Buttons/Button Primary/btn - Primary Allow Notification", new[] { ButtonType }),
                ("Container Modal 2 Buttons/Button Primary/btn - Secondary Don't Allow", new[] { ButtonType }),
                ("Overlay Backdrop", new[] { typeof(Image) }),
            };

            // "Almost there" screen: the final Calibrate / Skip buttons, found in the setup flow's parent.
            private static readonly (string Path, Type[] Components)[] DesktopAlmostThereObjects =
            {
                ("Container Almost There Ending Se/Optional Calibrate Actions Butto/btn - Button Calibrate", new[] { ButtonType }),
                ("Container Almost There Ending Se/Optional Calibrate Actions Butto/btn - Button Calibrate/Text", new[] { TextType }),
                ("Container Almost There Ending Se/Optional Calibrate Actions Butto/btn - Button Skip", new[] { ButtonType }),
                ("Container Almost There Ending Se/Optional Calibrate Actions Butto/btn - Button Skip/Text", new[] { TextType }),
            };

            // Home screen: paths relative to the DesktopHomeScreenController object (its auto-wired paths and names,
            // the tab controller's buttons, the cards' children).
            private const string HomeMain = "Container Home Screen UI/Content Home Screen UI/Content Home Screen Main UI";
            /// <summary>
            /// The Home paths are built by concatenation, so HomeRight expands to HomeMain +
            /// "/Container Home Screen Menu Item /Content Right Side Home Screen M". The space
            /// before that slash comes from HomeMenu's trailing space and must stay.
            /// </summary>
            private const string HomeTopNav = HomeMain + "/Top Navigation Menu Items";
            private const string HomeDeviceItems = HomeTopNav + "/Quarira Device Action Items";
            private const string HomeMenu = HomeMain + "/Container Home Screen Menu Item ";
            private const string HomeRight = HomeMenu + "/Content Right Side Home Screen M";
            private const string HomeLeftNav = "Container Home Screen UI/Content Home Screen UI/Content Left Side Home Screen Me";
            private const string ScentLab = HomeMain + "/Container Scent Lab Screen Cards";
            private const string ScentLabRow = ScentLab + "/Container Available Scents to Sa/Content Available Scent Samples";
            /// <summary>
            /// The cassette modal path is used both by table entries and by the sixteen gauge rows
            /// built in Build, so this one constant keeps them in step.
            /// </summary>
            private const string CassetteGauge = "Modal Actions Cassette Gauge Inf/Container Casette Gauge Info";

            /// <summary>
            /// Each entry is appended to HomeRoot. The ScentLabRow entries take a suffix, giving
            /// "...Content Available Scent Samples 1" to "... 4". Only row 1 gets a Card Scent with
            /// children; rows 2 to 4 are bare objects.
            /// </summary>
            private static readonly (string Path, Type[] Components)[] DesktopHomeObjects =
            {
                ("Container Home Screen UI/Overlay Device Selection and Add/btn - Button Add new Quarira devic", new[] { ButtonType }),
                ("Desktop Overlay", new[] { typeof(Image), ButtonType }),
                (CassetteGauge + "/Content Header/btn - Button Icon Close", new[] { ButtonType }),
                (CassetteGauge + "/Container Scent Category Gauge I", new[] { typeof(CassetteGaugePanelController) }),
                (CassetteGauge + "/Content Header/Text Body Casset", new[] { TmpType }),
                (CassetteGauge + "/Content Footer/Text Body Casset", new[] { TmpType }),
                ("Modal Actions Scent Category Inf/Container Scent Category Info an/Content Header/Button Icon Close", new[] { ButtonType }),
                (HomeDeviceItems + "/btn - Button Current Device", new[] { ButtonType }),
                (HomeDeviceItems + "/btn - Button Current Device/Button Text Devi", new[] { TmpType }),
                (HomeDeviceItems + "/Quarira Connection Status/Icon bluetooth_connected", new[] { typeof(Image) }),
                (HomeDeviceItems + "/Quarira Connection Status/Text Connection ", new[] { TmpType }),
                (HomeDeviceItems + "/Text Battery Per", new[] { TmpType }),
                (HomeTopNav + "/Game Link Status", Type.EmptyTypes),
                (HomeTopNav + "/btn - Button Device Settings", new[] { ButtonType }),
                (HomeTopNav + "/btn - Button Device Settings/Text", new[] { TmpType }),
                (HomeTopNav + "/btn - Button Device Settings/btn - Icon_Button", new[] { ButtonType }),
                (HomeRight + "/Card Cassette Action Status Yell/Text Body Yellow", new[] { TmpType }),
                (HomeRight + "/Card Cassette Action Status Yell/btn - Button See Cassette Detail", new[] { ButtonType }),
                (HomeRight + "/Card Cassette Action Status Red/Text Body Red", new[] { TmpType }),
                (HomeRight + "/Card Cassette Action Status Red/btn - Button See Cassette Detail", new[] { ButtonType }),
                (HomeRight + "/Card Cassette Status Green/btn - Button See Cassette Detail", new[] { ButtonType }),
                (HomeRight + "/btn - Button Scent Category Info", new[] { ButtonType }),
                (HomeMenu + "/Content Middle Home Screen Menu /Container Hero Quarira Graphic + S/Container Scent Intensity Select", Type.EmptyTypes),
                (HomeMenu + "/Content Left Side Home Screen Me/Scent Science Text and Link/Link Learn More about Scent Scie", Type.EmptyTypes),
                (ScentLab + "/Content Right Side Scent Lab Men/btn - Button Cassette info", new[] { ButtonType }),
                (ScentLabRow + " 1/Card Scent/btn - Button Play Scent", new[] { typeof(Image), ButtonType }),
                (ScentLabRow + " 1/Card Scent/btn - Button Scent Category Info", new[] { ButtonType }),
                (ScentLabRow + " 1/Card Scent/Text Body Scent", new[] { TmpType }),
                (ScentLabRow + " 2", Type.EmptyTypes),
                (ScentLabRow + " 3", Type.EmptyTypes),
                (ScentLabRow + " 4", Type.EmptyTypes),
                (HomeLeftNav + "/btn - Button My Device", new[] { typeof(Image), ButtonType }),
                (HomeLeftNav + "/btn - Button Scent Lab", new[] { typeof(Image), ButtonType }),
                (HomeLeftNav + "/btn - Button Browse Games", new[] { typeof(Image), ButtonType }),
                (HomeLeftNav + "/btn - Button Preferences", new[] { typeof(Image), ButtonType }),
                (HomeLeftNav + "/btn - Button Contact Support", new[] { ButtonType }),
                (HomeLeftNav + "/AOS", Type.EmptyTypes),
            };

            // Copy per setup page (DesktopSetupFlowController.copyByState, authored in the scene).
            private static readonly (DesktopSetupState State, string Title, string Description)[] DesktopSetupCopy =
            {
                (DesktopSetupState.Base, "Connect Quarira", "Turn on your Quarira and keep it near this computer, then select Connect Quarira."),
                (DesktopSetupState.Connecting, "Connecting to your Quarira", "Keep your Quarira turned on and nearby."),
                (DesktopSetupState.Personalize, "Let’s personalize your Quarira", "Give your Quarira a name of up to 6 characters."),
                (DesktopSetupState.Failure, "We couldn't find your Quarira", "Make sure your Quarira is turned on and nearby, then try again."),
                (DesktopSetupState.CheckingForUpdates, "Checking for updates", "Making sure your Quarira has the latest firmware."),
                (DesktopSetupState.NoNetwork, "No internet connection", "Connect this computer to the internet to check for firmware updates."),
                (DesktopSetupState.FirmwareUpdateAvailable, "A firmware update is available", "Update now to get the latest features and fixes."),
                (DesktopSetupState.FirmwareDownloading, "Downloading firmware", "This can take a minute."),
                (DesktopSetupState.FirmwareUpdating, "Updating firmware", "Do not turn off or disconnect your Quarira."),
                (DesktopSetupState.FirmwareUpdateFailed, "Firmware update failed", "Try again now, or update later from Preferences."),
                (DesktopSetupState.FirmwareUpdateComplete, "Firmware updated", "Your Quarira is up to date."),
                (DesktopSetupState.QuariraConnected, "Quarira connected", "Your Quarira is ready."),
            };

            /// <summary>
            /// Builds the whole scene from top to bottom. Later steps read or wire objects made by
            /// earlier ones, so check those dependencies before reordering any step.
            /// </summary>
            public static void Build()
            {
                // The Canvas root comes first, since every UI path below starts with "Canvas/".
                Ui("Canvas", typeof(Canvas), typeof(GraphicRaycaster));
                AddEventSystem();
                // The app hosts the game-link bridge, so its own ConnectionManager does not use the Companion bridge.
                Ui<ConnectionManager>("ConnectionManager").AutoPreferCompanionBridge = false;
                // The scene managers sit at the scene root, outside the Canvas, with one named
                // object each.
                Ui<DeviceStatus>("DeviceStatus");
                Ui<QuariraAppManager>("QuariraAppManager");
                Ui<OdorCatalogDatabase>("OdorCatalogDatabase");
                Ui<NotificationsManager>("NotificationsManager");
                // One object carries all three firmware components together.
                Ui("Firmware Update", typeof(IONUploadManager), typeof(MCUBootDFU), typeof(OnboardingDfuController));
                // Names the same "Firmware Update" path as the line above, so the upload tools are
                // wired to that object's IONUploadManager.
                BuildUploadTools(Ui<IONUploadManager>("Firmware Update"));

                // Kept as a GameObject because the flow controller is added to it later in Build.
                GameObject setup = Ui(SetupRoot);
                foreach ((string path, Type[] components) in DesktopSetupObjects)
                {
                    // Each path is SetupRoot plus "/" plus the table path. For example, "Overlay
                    // Backdrop" becomes "Canvas/Desktop Screen Set Up/Overlay Backdrop" with an
                    // Image.
                    Ui(SetupRoot + "/" + path, components);
                }

                // This must follow the loop, because the "Bar" child at ".../Progress Bar/Bar"
                // comes from the setup table; without it, the Find on the next line would have
                // nothing to return.
                GameObject progressBar = Ui(SetupRoot + "/Container Primary/Content Secondary/Content Restarting Device/Progress Bar", typeof(LoopingProgressBar));
                // transform.Find with a plain name looks only at direct children, so "Bar" must
                // stay an immediate child of Progress Bar. The Transform it returns is written to
                // the bar field by reflection.
                SetSerialized(progressBar.GetComponent<LoopingProgressBar>(), "bar", progressBar.transform.Find("Bar"));

                // Kept for the deactivation at the end of Build.
                GameObject almostThere = Ui(AlmostThereRoot);
                foreach ((string path, Type[] components) in DesktopAlmostThereObjects)
                {
                    Ui(AlmostThereRoot + "/" + path, components);
                }

                // Kept both for the final deactivation and because the info modal controller and
                // DesktopHomeScreenController are added to it.
                GameObject home = Ui(HomeRoot);
                foreach ((string path, Type[] components) in DesktopHomeObjects)
                {
                    Ui(HomeRoot + "/" + path, components);
                }

                // The cassette modal's gauge rows, one per channel (ScentGaugeStatusItem finds its parts by name).
                for (int channel = 1; channel <= 16; channel++)
                {
                    // Channels 1 to 16 give rows "Gauge Row 1" to "Gauge Row 16". Each row has a
                    // status item on an Image, two text children and a ScentUsageBar slider.
                    string row = HomeRoot + "/" + CassetteGauge + "/Container Scent Category Gauge I/Gauge Row " + channel + "/Content Scent Gauge Status";
                    Ui(row, typeof(Image), typeof(ScentGaugeStatusItem));
                    Ui(row + "/Text Body Scent", TmpType);
                    Ui(row + "/Text Body Percen", TmpType);
                    Ui(row + "/ScentUsageBar", typeof(Slider));
                }

                // The game-link bridge (port from QUARIRA_BRIDGE_PORT, else the scene's 8080) and its status label and icon.
                Ui(HomeRoot + "/" + HomeTopNav + "/Game Link Status/Text Game Link Status", TmpType);
                Ui(HomeRoot + "/" + HomeTopNav + "/Game Link Status/Icon Game Link", typeof(Image));
                // The variable is read when the builder runs, not when the app starts. If it is
                // unset, it yields null, TryParse fails and the port is 8080. The value "9001"
                // gives 9001, and any text that is not an integer also falls back to 8080.
                Ui<QuariraWebSocketBridge>("Game Link Bridge").SetPort(int.TryParse(Environment.GetEnvironmentVariable("QUARIRA_BRIDGE_PORT"), out int port) ? port : 8080);

                home.AddComponent<ScentLabScentInfoModalController>();
                // Kept so its two connection sprites can be set, as 1x1 sprites named after the
                // scene's assets.
                var homeScreen = home.AddComponent<DesktopHomeScreenController>();
                SetSerialized(homeScreen, "bleConnectedSprite", Placeholder("bluetooth_connected"));
                SetSerialized(homeScreen, "serialConnectedSprite", Placeholder("usb_connected"));
                // The tab controller goes on the left navigation object, whose button children (My
                // Device, Scent Lab, Browse Games, Preferences, Contact Support) came from the
                // Home table.
                Ui(HomeRoot + "/" + HomeLeftNav, typeof(DesktopMainMenuTabsController));
                Ui(HomeRoot + "/" + HomeRight, typeof(CassetteStatusCardController));
                // The list controller sits on the Scent Lab container that holds the four sample
                // rows; only row 1's Card Scent gets a card controller.
                Ui(HomeRoot + "/" + ScentLab, typeof(ScentLabCardListController));
                Ui(HomeRoot + "/" + ScentLabRow + " 1/Card Scent", typeof(ScentLabScentCardController));

                // The flow controller goes on the setup root, the object that the setup table's
                // paths are relative to.
                var flow = setup.AddComponent<DesktopSetupFlowController>();
                // Each tuple in DesktopSetupCopy becomes one DesktopSetupPageCopy, so the twelve
                // states map one-to-one to entries, in table order.
                var copy = new List<DesktopSetupPageCopy>();
                foreach ((DesktopSetupState state, string title, string description) in DesktopSetupCopy)
                {
                    copy.Add(new DesktopSetupPageCopy { state = state, mainTitle = title, mainDescription = description });
                }

                // The copy is passed as an array through ToArray, while the calibration cards are
                // passed as a List. FieldInfo.SetValue throws ArgumentException if a value cannot
                // be assigned to the field's declared type.
                SetSerialized(flow, "copyByState", copy.ToArray());
                // The prefab object is built at the scene root, outside the Canvas, and left
                // inactive.
                SetSerialized(flow, "detectedDeviceRowPrefab", DetectedDeviceRowPrefab());
                // Needs the flow created above, since every calibration reference is written into
                // its fields.
                BuildDesktopCalibration(flow);

                // The setup screen shows first; the flow opens "Almost there" or Home itself.
                almostThere.SetActive(false);
                home.SetActive(false);
            }

            // The upload tools panel: IONUploadManager's OTA progress UI and one button per handler, wired in the inspector.
            private static void BuildUploadTools(IONUploadManager upload)
            {
                // All panel paths start with this constant, so the progress screen and the six
                // buttons share one parent.
                const string panel = "Canvas/Upload Tools";
                upload.OTAProgressScreen = Ui(panel + "/OTA Progress Screen");
                upload.ProgressBar = Ui<Slider>(panel + "/OTA Progress Screen/Progress Bar");
                upload.TMPProgressText = Ui<TextMeshProUGUI>(panel + "/OTA Progress Screen/Progress Text");
                // Hidden only after its three fields are assigned; the progress bar and text stay
                // its children.
                upload.OTAProgressScreen.SetActive(false);
                // Each pair names a button under the panel and the upload manager method it calls
                // on click.
                foreach ((string name, UnityEngine.Events.UnityAction handler) in new (string, UnityEngine.Events.UnityAction)[]
                {
                    ("Upload FW Updates", upload.OnOTAUpdateBtnClicked),
                    ("Debug Firmware Upload", upload.DebugFirmwareUpload),
                    ("Debug Latest GitHub Firmware Upload", upload.DebugLatestGitHubFirmwareUpload),
                    ("CSV Upload", upload.CSVUpload),
                    ("CSV Multi Upload", upload.CSVMultiUploadStart),
                    ("Get Firmware Version", upload.GetFirmwareVersion),
                })
                {
                    // AddPersistentListener is an editor API. It records the listener on the
                    // button's onClick so that it is saved with the scene, unlike AddListener,
                    // which lasts only for a running session. The target is the IONUploadManager
                    // behind each method.
                    UnityEditor.Events.UnityEventTools.AddPersistentListener(Ui<Button>(panel + "/" + name).onClick, handler);
                }
            }

            // The calibration pages, authored in the scene and handed to the setup flow by reference.
            private static void BuildDesktopCalibration(DesktopSetupFlowController flow)
            {
                // The root is both handed to the flow and deactivated at the end, so the
                // calibration pages start hidden.
                GameObject root = Ui(CalibrationRoot);
                SetSerialized(flow, "desktopCalibrationRoot", root);
                // There are two page roots, positioning then intensity, and each has its own exit
                // and proceed buttons below it.
                SetSerialized(flow, "desktopCalibrationPositioningRoot", Ui(CalibrationRoot + "/Calibration Positioning"));
                SetSerialized(flow, "desktopCalibrationIntensityRoot", Ui(CalibrationRoot + "/Calibration Intensity"));
                SetSerialized(flow, "desktopCalibrationPositioningExitButton", Ui<Button>(CalibrationRoot + "/Calibration Positioning/btn - Exit"));
                SetSerialized(flow, "desktopCalibrationPositioningProceedButton", Ui<Button>(CalibrationRoot + "/Calibration Positioning/btn - Proceed"));
                SetSerialized(flow, "desktopCalibrationFlowerPlayButton", Ui<Button>(CalibrationRoot + "/Calibration Positioning/btn - Play Flower"));
                SetSerialized(flow, "desktopCalibrationAssemblyGuideLinkButton", Ui<Button>(CalibrationRoot + "/Calibration Positioning/Link Assembly Guide"));
                SetSerialized(flow, "desktopCalibrationIntensityExitButton", Ui<Button>(CalibrationRoot + "/Calibration Intensity/btn - Exit"));
                // The intensity page's proceed field takes the Save button.
                SetSerialized(flow, "desktopCalibrationIntensityProceedButton", Ui<Button>(CalibrationRoot + "/Calibration Intensity/btn - Save"));

                var cards = new List<DesktopSetupFlowController.DesktopCalibrationIntensityCard>();
                // Levels 1 to 4 map to "Intensity Level 1" to "Intensity Level 4". Each card
                // stores its number in level, together with its button, card image and label.
                for (int level = 1; level <= 4; level++)
                {
                    string card = CalibrationRoot + "/Calibration Intensity/Intensity Level " + level;
                    cards.Add(new DesktopSetupFlowController.DesktopCalibrationIntensityCard
                    {
                        button = Ui<Button>(card),
                        level = level,
                        cardImage = Ui<MPImageBasic>(card + "/Card"),
                        labelText = Ui<Text>(card + "/Text Level"),
                    });
                    // The card was added just above, so index level - 1 is that card. For example,
                    // level 3 is cards[2], whose label becomes "Level 3".
                    cards[level - 1].labelText.text = "Level " + level;
                }

                // Passed as the List itself, not as an array.
                SetSerialized(flow, "desktopCalibrationIntensityCards", cards);
                // Deactivated after wiring, so the references set above point to objects that
                // start hidden.
                root.SetActive(false);
            }

            // The detected-device row prefab (Resources/Desktop/DetectedDeviceRow_Desktop): a prefab asset is an inactive
            // object outside the canvas that Instantiate clones; the flow activates each clone and makes the row a button.
            private static MobileDetectedDeviceRowView DetectedDeviceRowPrefab()
            {
                // The name serves both as the root object and as the prefix for its three
                // children.
                const string name = "DetectedDeviceRow_Desktop";
                GameObject row = Ui(name, typeof(MobileDetectedDeviceRowView));
                Ui(name + "/Text Device Name", TmpType);
                Ui(name + "/Spinner", typeof(Image));
                Ui(name + "/Check", typeof(Image));
                // Left inactive before its view component is returned for the flow's prefab field.
                row.SetActive(false);
                // The flow's detectedDeviceRowPrefab field receives this component, not the
                // GameObject.
                return row.GetComponent<MobileDetectedDeviceRowView>();
            }

            // A blank placeholder for the scene's sprite asset of that name.
            private static Sprite Placeholder(string name)
            {
                // Uses a 1x1 texture and a rect covering its single pixel, with the pivot at
                // Vector2.zero, the bottom-left corner.
                Sprite sprite = Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
                // The name is the only thing that tells the two sprites apart:
                // "bluetooth_connected" and "usb_connected".
                sprite.name = name;
                return sprite;
            }

            // Sets a private [SerializeField] field, as the scene file does for the component's inspector values.
            private static void SetSerialized(Component component, string field, object value)
            {
                // GetField on a derived type does not return private fields declared on a base
                // class, so the loop climbs BaseType until it finds the field.
                FieldInfo info = null;
                // Stops at the first match, so a field on the most derived type wins over a
                // same-named one on a base. The loop ends when type becomes null past object.
                for (Type type = component.GetType(); type != null && info == null; type = type.BaseType)
                {
                    info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }

                if (info == null)
                {
                    // A misspelled or renamed field stops the build with the component's type name
                    // and the field name, instead of leaving the value unset.
                    throw new MissingFieldException(component.GetType().Name, field);
                }

                // The value is not converted, so SetValue needs it to be assignable to the field's
                // type: for example, a Transform for bar or a Sprite for the connection sprites.
                info.SetValue(component, value);
            }
        }
    }
}
