/*
 * Builds the Admin scene in code: a canvas with an event system, the device and app managers, and
 * every Screen_* under Canvas/Screens with the scripts, child objects and serialized references
 * each one reads. Because SceneBuilder.Ui finds an existing object at a path before making one, a
 * path named twice yields the same object, and components are added only once. Private fields are
 * filled by reflection through Set, and button handlers are attached with AddListener. One array
 * of sixteen simulated odor assets is built first and shared by the mixer and the calibration
 * screen. Every screen except Screen_Intro starts inactive.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Quarira.Host.SceneBuilder;

namespace Quarira.Host
{
    // Scene Admin: the older ION admin app. The Screen_* objects that ScreenManager switches, each with the script and the
    // serialized references it reads, the loading overlay, the hamburger menu and the device managers. Buttons carry the
    // handlers the scene wires to them (onClick, and pointer down/up for the calibration Test button).
    public static partial class Scenes
    {
        private static void BuildAdmin()
        {
            AdminScene.Build();
        }

        private static class AdminScene
        {
            private const string Screens = "Canvas/Screens";
            private const string Mfg = Screens + "/Screen_MFG/MFG_Menu";
            /// <summary>
            /// The tube count that sizes every per-tube list here: the Scents, Frequency, MaxT and
            /// Mixer rows, the pie slices, the calibration tube buttons and the odor array.
            /// </summary>
            private const int Tubes = 16;

            public static void Build()
            {
                // Canvas is a root object, found by name among the host's roots or created, and
                // every UI path below hangs under it.
                GameObject canvas = Ui("Canvas", typeof(Canvas), typeof(GraphicRaycaster));
                AddEventSystem();
                // The admin app talks to the ION itself, not through a companion bridge app.
                Ui<ConnectionManager>("ConnectionManager").AutoPreferCompanionBridge = false;
                // The same pink as the internalColor that BuildMainMenu gives each menu button.
                Ui<DeviceStatus>("DeviceStatus").pinkInternalColor = new Color(1f, 0.4f, 0.7f);
                Ui<QuariraAppManager>("QuariraAppManager");

                // ScreenManager sits on Canvas/Screens, so each Screen_* built next becomes its
                // direct child and is covered by the activation loop below.
                var screens = Ui<ScreenManager>(Screens);
                BuildIntro();
                BuildMainMenu();
                BuildConnect();
                // Screen_BLE already exists by this point because BuildConnect looked it up for
                // screenToLoad, so this line only adds the two scripts to that object.
                Ui(Screens + "/Screen_BLE", typeof(MyScreen_Ble), typeof(OSPairTest));
                BuildDeviceStatus();
                Ui<MyScreen>(Screens + "/Screen_MFG").internalApp = true;
                // Built once, before the MFG and calibration tabs that both take it, so the mixer
                // and the calibrate buttons refer to the same assets.
                OdorAsset[] odors = TubeOdors();
                BuildMfg(odors);
                BuildCalibrate(odors);
                Ui<MyScreen>(Screens + "/Screen_CESDemo");
                Set(screens, "firstScreen", Ui(Screens + "/Screen_Intro"));
                // This loop walks only the direct children of Canvas/Screens, leaving Screen_Intro
                // as the only active screen. Objects under a screen keep their own active state.
                foreach (Transform screen in screens.transform)
                {
                    screen.gameObject.SetActive(screen.name == "Screen_Intro");
                }

                BuildLoadingLogo();
                BuildHamburgerMenu();
                GameObject connected = Ui("Canvas/Connected", typeof(CanvasGroup), typeof(Connected));
                Set(connected.GetComponent<Connected>(), "loadingText", Ui<TextMeshProUGUI>("Canvas/Connected/Text"));

                // Orientation is added with AddComponent on the canvas, not through Ui, and its
                // public fields point at objects the screen builders have already made.
                var orientation = canvas.AddComponent<Orientation>();
                orientation.deviceScreen = Ui(Screens + "/Screen_Device_Status");
                orientation.mainMenuScreen = Ui(Screens + "/Screen_Main_Menu");
                orientation.mixer = Ui(Mfg + "/Mixer");
                foreach (string part in new[] { "landscapeBG", "portraitBG", "landscapeSmoke", "portraitSmoke" })
                {
                    Set(orientation, part, Ui("Canvas/Background/" + part));
                }

                // The intro has its own background with the same four part names as the main
                // background, held by a BgOrientation that Orientation receives as screenIntroBG.
                GameObject introBackground = Ui("Canvas/Background/Intro", typeof(BgOrientation));
                foreach (string part in new[] { "landscapeBG", "portraitBG", "landscapeSmoke", "portraitSmoke" })
                {
                    Set(introBackground.GetComponent<BgOrientation>(), part, Ui("Canvas/Background/Intro/" + part));
                }

                Set(orientation, "screenIntroBG", introBackground);
            }

            // The intro: logo and text, the pop-ups it opens (each with its buttons), skip and the firmware check.
            private static void BuildIntro()
            {
                const string intro = Screens + "/Screen_Intro";
                // IntroAnimation, IntroDeviceScan and, further down, FirmwareVersion all sit on
                // the Screen_Intro object itself, and the scan script is pointed at the animation.
                var animation = Ui<IntroAnimation>(intro);
                Set(Ui<IntroDeviceScan>(intro), "intro", animation);
                Set(animation, "logo", Ui(intro + "/Logo"));
                Set(animation, "text", Label(intro + "/Text", null));
                Set(animation, "disconnectArrow", Ui(intro + "/Disconnect_Arrow"));
                Set(animation, "skipButton", Press(intro + "/Skip"));
                // Naming the Skip path a second time returns the same Button, so the field set
                // above and this handler refer to one object.
                Press(intro + "/Skip").onClick.AddListener(animation.SkipIntro);
                Press(intro + "/Check_Firmware").onClick.AddListener(Ui<FirmwareVersion>(intro).CheckVersion);

                // Each pop-up gets a CanvasGroup and is stored in the named IntroAnimation field.
                // The Wi-Fi pop-up also carries its own script.
                var wifi = Popup(animation, "popUpWifiInfo", intro + "/PopUp_Wifi").AddComponent<WifiInfoPopUp>();
                Set(wifi, "ssidText", Ui<TMP_InputField>(intro + "/PopUp_Wifi/SSID"));
                Set(wifi, "pwText", Ui<TMP_InputField>(intro + "/PopUp_Wifi/Password"));
                // The SSID and password inputs are referenced twice, by the pop-up script and by
                // the animation, and both point at the same objects.
                Set(animation, "ssid", Ui<TMP_InputField>(intro + "/PopUp_Wifi/SSID"));
                Set(animation, "pw", Ui<TMP_InputField>(intro + "/PopUp_Wifi/Password"));
                Press(intro + "/PopUp_Wifi/Save_Wifi").onClick.AddListener(wifi.SaveWifi);

                Popup(animation, "popUpTurnOnBle", intro + "/PopUp_Turn_On_Ble");
                Press(intro + "/PopUp_Turn_On_Ble/OK_Ble").onClick.AddListener(animation.HandleOkTurnOnBle);
                var multiple = Popup(animation, "popUpMultipleIons", intro + "/PopUp_Multiple_Ions").AddComponent<PopUpMultipleIons>();
                Set(multiple, "buttonHolder", Ui(intro + "/PopUp_Multiple_Ions/Ions").transform);
                // The row prefab: an asset outside the canvas (kept under an inactive holder so that it neither shows nor wakes).
                Button row = Press("Prefabs/Ion_Button");
                var ionButton = row.gameObject.AddComponent<PopUpIonButton>();
                Set(ionButton, "text", Label("Prefabs/Ion_Button/Text", null));
                // A persistent call, as the prefab holds it: each row instantiated from it connects its own ION.
                UnityEditor.Events.UnityEventTools.AddPersistentListener(row.onClick, ionButton.Connect);
                Ui("Prefabs").SetActive(false);
                Set(multiple, "buttonPrefab", row);
                var lastIon = Popup(animation, "popUpLastIon", intro + "/PopUp_Last_Ion").AddComponent<PopUpLastIon>();
                Set(lastIon, "messageTF", Label(intro + "/PopUp_Last_Ion/Message", null));
                Press(intro + "/PopUp_Last_Ion/Cancel_Last").onClick.AddListener(animation.CancelLastConnect);
                Popup(animation, "popUpFirmware", intro + "/PopUp_Firmware");
                Press(intro + "/PopUp_Firmware/OK_Firmware").onClick.AddListener(animation.HandleOKUpdateFirmwareCompete);
                Popup(animation, "popUpFirmwareError", intro + "/PopUp_Firmware_Error");
                // The firmware error text and its default button are made without a handler.
                Label(intro + "/PopUp_Firmware_Error/Main_Text", null);
                Press(intro + "/PopUp_Firmware_Error/Default_Button");
                Popup(animation, "popUpBigSurError", intro + "/PopUp_BigSur");
                Press(intro + "/PopUp_BigSur/Cancel_BigSur").onClick.AddListener(animation.CancelBigSur);
                Press(intro + "/PopUp_BigSur/Device_Settings").onClick.AddListener(animation.LoadDeviceSettings);
                Popup(animation, "popUpNoCartridge", intro + "/PopUp_No_Cartridge");
                Press(intro + "/PopUp_No_Cartridge/Refresh_Cartridge").onClick.AddListener(animation.RefreshCartridge);
                Popup(animation, "popBG", intro + "/Pop_BG");
                // The intro starts with only its logo, text, Skip and Check_Firmware visible.
                // Every pop-up, the pop-up background and the disconnect arrow are hidden.
                foreach (string hidden in new[] { "PopUp_Wifi", "PopUp_Turn_On_Ble", "PopUp_Multiple_Ions", "PopUp_Last_Ion", "PopUp_Firmware", "PopUp_Firmware_Error", "PopUp_BigSur", "PopUp_No_Cartridge", "Pop_BG", "Disconnect_Arrow" })
                {
                    Ui(intro + "/" + hidden).SetActive(false);
                }
            }

            /// <summary>
            /// Used for each intro pop-up: it makes or finds the object with a CanvasGroup and
            /// stores it in the IntroAnimation field named by field.
            /// </summary>
            private static GameObject Popup(IntroAnimation animation, string field, string path)
            {
                GameObject popup = Ui(path, typeof(CanvasGroup));
                Set(animation, field, popup);
                return popup;
            }

            // Main menu: one button per screen (named after it), in a portrait and a landscape layout.
            private static void BuildMainMenu()
            {
                const string menu = Screens + "/Screen_Main_Menu";
                // MyScreen and MainMenu share the menu object, and only the MainMenu component is
                // kept for the field writes.
                var mainMenu = Ui(menu, typeof(MyScreen), typeof(MainMenu)).GetComponent<MainMenu>();
                Ui(menu + "/Ion_Name", typeof(TextMeshProUGUI), typeof(UpdateIONName));
                var active = new List<Button>();
                foreach (string layout in new[] { "Portrait", "Landscape" })
                {
                    // The layout roots go into the fields "portrait" and "landscape".
                    Set(mainMenu, layout.ToLowerInvariant(), Ui(menu + "/" + layout));
                    foreach (string name in new[] { "Connect", "Device_Status", "MFG", "Calibrate", "Privacy_Policy" })
                    {
                        Button button = Press(menu + "/" + layout + "/" + name);
                        var menuButton = button.gameObject.AddComponent<MainMenuButton>();
                        Set(menuButton, "text", Label(menu + "/" + layout + "/" + name + "/Text", null));
                        Set(menuButton, "internalColor", new Color(1f, 0.4f, 0.7f));
                        button.onClick.AddListener(menuButton.OnClick);
                        if (name == "MFG")
                        {
                            // Listeners run in the order added, so the MFG button first runs
                            // MainMenuButton.OnClick and then initializes the MFG menu's static
                            // instance.
                            button.onClick.AddListener(() => MFG_Menu.instance.Init());
                        }

                        // Only Device_Status, MFG and Calibrate are collected. With both layouts,
                        // connectionActiveButtons ends up with six buttons.
                        if (name != "Connect" && name != "Privacy_Policy")
                        {
                            active.Add(button);
                        }
                    }

                    // The field name takes the layout's first letter, giving ConnectBtn_P and
                    // ConnectBtn_L.
                    Set(mainMenu, "ConnectBtn_" + layout[0], Ui(menu + "/" + layout + "/Connect"));
                }

                Set(mainMenu, "connectionActiveButtons", active.ToArray());
            }

            private static void BuildConnect()
            {
                const string connect = Screens + "/Screen_Connect";
                var screen = Ui<MyScreen_Connect>(connect);
                // The serial entry is a plain object, not a button, and gets no handler.
                Set(screen, "serialButton", Ui(connect + "/Serial"));
                Button ble = Press(connect + "/BLE");
                Label(connect + "/BLE/Text", "BLUETOOTH");
                var connectButton = ble.gameObject.AddComponent<ConnectButton>();
                // This lookup is what first creates Screen_BLE under Screens.
                Set(connectButton, "screenToLoad", Ui(Screens + "/Screen_BLE"));
                ble.onClick.AddListener(connectButton.LoadScreen);
            }

            private static void BuildDeviceStatus()
            {
                const string status = Screens + "/Screen_Device_Status";
                var screen = Ui<MyScreen_Device_Status>(status);
                // Each field name doubles as the child's name, so deviceNameText sits at
                // Screen_Device_Status/deviceNameText.
                foreach (string field in new[] { "deviceNameText", "firmwareVersionText", "batteryText", "scentPackText", "cartridgeSerialText" })
                {
                    Set(screen, field, Label(status + "/" + field, null));
                }

                Set(screen, "portrait", Ui(status + "/Portrait"));
                Set(screen, "landscape", Ui(status + "/Landscape"));
            }

            // The MFG screen: tab buttons and the five tabs that MFG_Menu switches.
            private static void BuildMfg(OdorAsset[] odors)
            {
                var menu = Ui<MFG_Menu>(Mfg);
                var tabs = new List<GameObject>();
                // Tab buttons and tab objects are made in the same order, so mfgScreens[k] is the
                // tab for the k-th button. General comes first and is used as the default.
                foreach (string tab in new[] { "General", "Scents", "Frequency", "MaxT", "Mixer" })
                {
                    Button button = Press(Mfg + "/Tabs/" + tab);
                    button.onClick.AddListener(button.gameObject.AddComponent<MFGButton>().OnClick);
                    tabs.Add(Ui(Mfg + "/" + tab));
                }

                Set(menu, "mfgScreens", tabs.ToArray());
                // defaultMFG is public and assigned directly, while defaultButton below is private
                // and goes through Set.
                menu.defaultMFG = tabs[0];
                Set(menu, "defaultButton", Ui(Mfg + "/Tabs/General"));

                const string general = Mfg + "/General";
                var mfgGeneral = Ui<MfgGeneral>(general);
                Set(mfgGeneral, "deviceNameTF", Label(general + "/Device_Name", null));
                Set(mfgGeneral, "firmwareVersionTF", Label(general + "/Firmware_Version", null));
                // As with the device status labels, the field names are also the input objects'
                // names.
                foreach (string field in new[] { "ionSerialTF", "deviceVersionTF", "cartridgeSerialTF", "catridgeFillDateTF" })
                {
                    Set(mfgGeneral, field, Ui<TMP_InputField>(general + "/" + field));
                }

                Press(general + "/Submit").onClick.AddListener(mfgGeneral.Submit);
                Press(general + "/Set_Defaults").onClick.AddListener(mfgGeneral.SetDefaults);

                BuildScents();
                // The delegates pick a handler from the tab script only after BuildValueTab has
                // made it. MaxT passes null, so it gets no Default toggle button.
                BuildValueTab<MfgFrequency, MfgFrequency_UI>("Frequency", mfgFrequency => mfgFrequency.Submit, mfgFrequency => mfgFrequency.SetDefault, mfgFrequency => mfgFrequency.ToggleDefault);
                BuildValueTab<MfgMaxT, MfgMaxT_UI>("MaxT", mfgMaxT => mfgMaxT.Submit, mfgMaxT => mfgMaxT.SetDefault, null);
                BuildMixer(odors);
                // All five tabs, General included, are hidden at build time. The Mixer stays
                // referenced by Orientation while inactive.
                foreach (GameObject tab in tabs)
                {
                    tab.SetActive(false);
                }
            }

            private static void BuildScents()
            {
                const string scents = Mfg + "/Scents";
                var mfgScents = Ui<MfgScentNames>(scents);
                var rows = new List<GameObject>();
                // Rows are named Scent_0 to Scent_15, and row i's name input is Scent_Name_i
                // inside it.
                for (int i = 0; i < Tubes; i++)
                {
                    string row = scents + "/Scent_" + i;
                    var ui = Ui<MfgScentName_UI>(row);
                    Set(ui, "tubeNumTF", Label(row + "/Tube", null));
                    // scentNameTF is assigned directly, while the row's other references go
                    // through Set.
                    ui.scentNameTF = Ui<TMP_InputField>(row + "/Scent_Name_" + i);
                    Set(ui, "burstCountTF", Label(row + "/Bursts", null));
                    Set(ui, "fill", Ui<Image>(row + "/Fill"));
                    rows.Add(ui.gameObject);
                }

                Set(mfgScents, "scentList", rows);
                // Both packs list sixteen names, one per tube: the simulated cartridge's names and
                // a generic Scent 1 to Scent 16.
                Set(mfgScents, "scentPackList", new List<ScentPack>
                {
                    new ScentPack("Nature Pack", new List<string>(SimulatedScentNames())),
                    new ScentPack("Default", new List<string> { "Scent 1", "Scent 2", "Scent 3", "Scent 4", "Scent 5", "Scent 6", "Scent 7", "Scent 8", "Scent 9", "Scent 10", "Scent 11", "Scent 12", "Scent 13", "Scent 14", "Scent 15", "Scent 16" }),
                });
                // One object serves as both the drop-down and its select button.
                GameObject dropDown = Ui(scents + "/Scent_Pack", typeof(FlashVT_DropDown.DropDownSelection));
                Label(scents + "/Scent_Pack/Text", null);
                Set(mfgScents, "scentPackDropDown", dropDown);
                Set(mfgScents, "scentPackSelectButton", dropDown);
                Set(mfgScents, "customScentPackInput", Ui<TMP_InputField>(scents + "/Custom_Scent_Pack"));
                // The toggle's new value is discarded. Every change, on or off, calls
                // ToggleBursts.
                Ui(scents + "/Reset_Bursts", typeof(Toggle)).GetComponent<Toggle>().onValueChanged.AddListener(_ => mfgScents.ToggleBursts());
                Press(scents + "/Submit").onClick.AddListener(mfgScents.Submit);
            }

            // The Frequency and MaxT tabs: one row per tube (scent name and value), a default value, Set Default and Submit.
            private static void BuildValueTab<TTab, TRow>(string name, Func<TTab, UnityAction> submit, Func<TTab, UnityAction> setDefault, Func<TTab, UnityAction> toggleDefault)
                where TTab : MonoBehaviour where TRow : MonoBehaviour
            {
                string path = Mfg + "/" + name;
                var tab = Ui<TTab>(path);
                var rows = new List<GameObject>();
                for (int i = 0; i < Tubes; i++)
                {
                    // For name "Frequency" and i = 3 this gives .../Frequency/Scents/Frequency_3,
                    // with its input at .../Frequency_3/Frequency_Value_3.
                    string row = path + "/Scents/" + name + "_" + i;
                    var ui = Ui<TRow>(row);
                    Set(ui, "scentName", Label(row + "/Scent", null));
                    Set(ui, "valueTF", Ui<TMP_InputField>(row + "/" + name + "_Value_" + i));
                    rows.Add(ui.gameObject);
                }

                // Both tabs store their rows in a field named tMaxTList. Set throws
                // MissingFieldException if TTab lacks it.
                Set(tab, "tMaxTList", rows);
                Set(tab, "scents", Ui(path + "/Scents"));
                Set(tab, "block", Ui(path + "/Block"));
                // The Block overlay starts hidden.
                Ui(path + "/Block").SetActive(false);
                Set(tab, "defaultValue", Ui<TMP_InputField>(path + "/Default_Value"));
                Press(path + "/Submit").onClick.AddListener(submit(tab));
                Press(path + "/Set_Default").onClick.AddListener(setDefault(tab));
                if (toggleDefault != null)
                {
                    Press(path + "/Default").onClick.AddListener(toggleDefault(tab));
                }
            }

            // The Mixer tab: 16 rows (name, % input, bar, drag handle) and the pie mixer with one slice per tube.
            private static void BuildMixer(OdorAsset[] odors)
            {
                const string mixer = Mfg + "/Mixer";
                var mfgMixer = Ui<MFGMixer>(mixer);
                Set(mfgMixer, "portrait", Ui(mixer + "/Portrait"));
                Set(mfgMixer, "landscape", Ui(mixer + "/Landscape"));
                const string pie = mixer + "/Pie_Mixer";
                GameObject pieObject = Ui(pie);
                // The row array is indexed by tube, so scentRowArray[i] is Mixer_Row_i.
                var rows = new GameObject[Tubes];
                for (int i = 0; i < Tubes; i++)
                {
                    string row = mixer + "/Rows/Mixer_Row_" + i;
                    var mixerRow = Ui<MixerRow>(row);
                    Set(mixerRow, "scentNameTF", Label(row + "/Scent", null));
                    Set(mixerRow, "scentValueIF", Ui<TMP_InputField>(row + "/Mixer_Value_" + i));
                    Set(mixerRow, "bar", Ui<Image>(row + "/Bar"));
                    // The handle image and its MixerHandle script are on one object, and the row
                    // and handle are linked to each other.
                    Set(mixerRow, "handle", Ui<Image>(row + "/Bar/Handle"));
                    var handle = Ui<MixerHandle>(row + "/Bar/Handle");
                    Set(handle, "mixerRow", mixerRow);
                    Set(mixerRow, "mixerHandle", handle);
                    rows[i] = mixerRow.gameObject;

                    // Each slice sits under its own holder. For i = 2 the path is
                    // .../Pie_Mixer/Slices/Slice_Holder_2/Slice_2.
                    string slice = pie + "/Slices/Slice_Holder_" + i + "/Slice_" + i;
                    Ui(slice, typeof(Image), typeof(Slice));
                    Set(Ui<Slice>(slice), "fill", Ui<Image>(slice + "/Fill"));
                    // The hues are spaced evenly around the color wheel at i / 16. Tube 0 gets hue
                    // 0 (red) and tube 8 gets hue 0.5 (cyan), all at saturation 0.6 and value 0.9.
                    Ui<Image>(slice + "/Fill").color = Color.HSVToRGB(i / (float)Tubes, 0.6f, 0.9f);
                    Set(Ui<Slice>(slice), "selected", Ui(slice + "/Selected"));
                    Set(Ui<Slice>(slice), "grayed", Ui(slice + "/Grayed"));
                    Ui(slice + "/Selected").SetActive(false);
                }

                Set(mfgMixer, "scentRowArray", rows);
                var pieMixer = pieObject.AddComponent<PieMixer>();
                // The same array the calibration tube buttons index into.
                pieMixer.odorAssets = odors;
                Set(pieMixer, "ionButtonImage", Ui<Image>(pie + "/ION_Button"));
                Set(pieMixer, "slices", new List<GameObject>());
                Set(pieMixer, "x", Ui(pie + "/X"));
                Ui(pie + "/X").SetActive(false);
                Press(pie + "/Play").onClick.AddListener(pieMixer.PlayMixer);
                Press(pie + "/Stop").onClick.AddListener(pieMixer.StopMixer);
                Press(pie + "/Fill_All").onClick.AddListener(pieMixer.FillAll);
                Press(pie + "/Clear_All").onClick.AddListener(pieMixer.ClearAll);
                Press(pie + "/Select_Multiple").onClick.AddListener(pieMixer.ToggleSelectMultiple);
                Press(pie + "/Random").onClick.AddListener(pieMixer.CreateRandomColor);
                Ui(pie + "/Scaler", typeof(Image), typeof(ScalerHandle));
            }

            // Tube calibration: a button per tube opens the panel for it; the scrollbar sets sMaxT; holding Test bursts.
            private static void BuildCalibrate(OdorAsset[] odors)
            {
                const string screen = Screens + "/Screen_Calibrate";
                Ui<MyScreen>(screen);
                var calibrate = Ui<Calibrate>(screen + "/Calibrate");
                calibrate.scrollbar = Ui<Scrollbar>(screen + "/Calibrate/Scrollbar");
                calibrate.scrollHandle = Ui<Image>(screen + "/Calibrate/Scrollbar/Handle");
                calibrate.scrollText = Label(screen + "/Calibrate/Percent", null);
                calibrate.scentText = Label(screen + "/Calibrate/Scent", null);
                // Test_Animation is an inactive root object outside the canvas, handed to
                // Calibrate as a prefab.
                GameObject burst = Ui("Test_Animation", typeof(Image));
                burst.SetActive(false);
                calibrate.testAnimationPrefab = burst;
                Ui(screen + "/Calibrate/Test_Animation_Holder");
                calibrate.scrollbar.onValueChanged.AddListener(calibrate.OnChange);
                // Releasing the pointer on the scrollbar calls SnapScroll, while each value change
                // calls OnChange.
                calibrate.scrollbar.gameObject.AddComponent<EventTrigger>().triggers.Add(Trigger(EventTriggerType.PointerUp, calibrate.SnapScroll));
                Press(screen + "/Calibrate/Reset").onClick.AddListener(calibrate.Reset);
                // Test needs press and release events, so it gets an EventTrigger in addition to
                // its Button.
                var trigger = Press(screen + "/Calibrate/Test").gameObject.AddComponent<EventTrigger>();
                trigger.triggers.Add(Trigger(EventTriggerType.PointerDown, calibrate.OnButtonDown));
                trigger.triggers.Add(Trigger(EventTriggerType.PointerUp, calibrate.OnButtonUp));
                for (int i = 0; i < Tubes; i++)
                {
                    // A for loop has one shared variable, so each closure needs its own copy.
                    // Without it every button would read i after the loop, 16, and odors[16] would
                    // be out of range.
                    int tube = i;
                    Press(screen + "/Tubes/Tube_" + i).onClick.AddListener(() =>
                    {
                        // The tube's odor asset is set before Init runs for that tube.
                        calibrate.odorAsset = odors[tube];
                        calibrate.Init(tube);
                    });
                }
            }

            private static void BuildLoadingLogo()
            {
                const string root = "Canvas/LoadingLogo";
                var logo = Ui(root, typeof(CanvasGroup), typeof(LoadingLogo)).GetComponent<LoadingLogo>();
                Set(logo, "background", Ui(root + "/Background"));
                Set(logo, "logo", Ui(root + "/Logo"));
                Set(logo, "tri", Ui(root + "/Tri"));
                Set(logo, "loadingText", Label(root + "/Loading_Text", null));
                Set(logo, "extraText", Label(root + "/Extra_Text", null));
                Set(logo, "scanning", Ui<ScanningRotate>(root + "/Scanning"));
                var circle = Ui<FirmwareLoadingCircle>(root + "/Firmware_Circle");
                Set(circle, "circle", Ui<Image>(root + "/Firmware_Circle"));
                Set(logo, "firmwareCircle", circle);
                // Only the loading and extra text labels stay active. The background, logo, Tri,
                // scanner and firmware circle start hidden.
                foreach (string part in new[] { "Background", "Logo", "Tri", "Scanning", "Firmware_Circle" })
                {
                    Ui(root + "/" + part).SetActive(false);
                }
            }

            // The side menu (BACK, Main Menu, DEBUG, CLOSE, UPDATE) and the button that opens it.
            private static void BuildHamburgerMenu()
            {
                const string root = "Canvas/Hamburger_Menu";
                var hamburger = Ui<HamburgerMenu>(root);
                hamburger.menu = Ui(root + "/Menu");
                Set(hamburger, "buttons", Ui(root + "/Menu/Buttons"));
                foreach (string name in new[] { "BACK", "Main Menu", "DEBUG", "CLOSE", "UPDATE" })
                {
                    Button button = Press(root + "/Menu/Buttons/" + name);
                    var item = button.gameObject.AddComponent<HamburgerButton>();
                    Set(item, "buttonName", name);
                    Set(item, "text", Label(root + "/Menu/Buttons/" + name + "/Text", null));
                    button.onClick.AddListener(item.OnClick);
                    // Field names come from the button names: BACK becomes backButton, DEBUG
                    // becomes debugButton, and Main Menu, which has a space, is mapped to
                    // mainMenuButton.
                    string field = name == "Main Menu" ? "mainMenuButton" : name.ToLowerInvariant() + "Button";
                    Set(hamburger, field, button.gameObject);
                }

                Set(hamburger, "blockButton", Ui(root + "/Block"));
                Ui(root + "/Block").SetActive(false);
                // The opening button lives directly under Canvas, outside the menu it opens, and
                // gets no onClick listener here.
                Press("Canvas/Hamburger_Button").gameObject.AddComponent<HamburgerMenuButton>();
            }

            // One odor asset per tube (the scent the simulated cartridge holds there), as the scene's inspector assigns them.
            private static OdorAsset[] TubeOdors()
            {
                string[] scents = SimulatedScentNames();
                var odors = new OdorAsset[Tubes];
                for (int i = 0; i < Tubes; i++)
                {
                    // Each asset is made in memory and named after tube i's scent, with a single
                    // formula for that scent at 255.
                    odors[i] = ScriptableObject.CreateInstance<OdorAsset>();
                    odors[i].odorName = scents[i];
                    odors[i].formulasData.Add(new FormulaData(scents[i], 255));
                }

                return odors;
            }

            private static string[] SimulatedScentNames()
            {
                return new[] { "Lavender", "Citrus", "Rose", "Vanilla", "Pine", "Ocean", "Coffee", "Cinnamon", "Mint", "Sandalwood", "Jasmine", "Apple", "Smoke", "Rain", "Cedar", "Peach" };
            }

            /// <summary>
            /// Any pressable object here gets an Image and a Button. Because Ui skips components
            /// already present, calling this again on a path is harmless and returns the same
            /// Button.
            /// </summary>
            private static Button Press(string path)
            {
                return Ui(path, typeof(Image), typeof(Button)).GetComponent<Button>();
            }

            private static TextMeshProUGUI Label(string path, string text)
            {
                var label = Ui<TextMeshProUGUI>(path);
                // A null text leaves the label empty.
                label.text = text ?? string.Empty;
                return label;
            }

            private static EventTrigger.Entry Trigger(EventTriggerType type, UnityAction action)
            {
                var entry = new EventTrigger.Entry { eventID = type };
                // The event data is dropped, so any parameterless handler can serve as a trigger
                // callback.
                entry.callback.AddListener(_ => action());
                return entry;
            }

            // A serialized field as the scene file holds it (private [SerializeField] fields of the script or its bases).
            private static void Set(object target, string field, object value)
            {
                Type type = target.GetType();
                // The first lookup, on the runtime type, also finds public fields inherited from
                // bases. Private fields declared in a base are not visible there, so the loop
                // climbs the base types looking only at non-public fields.
                FieldInfo info = type.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                while (info == null && type.BaseType != null)
                {
                    type = type.BaseType;
                    info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic);
                }

                (info ?? throw new MissingFieldException(target.GetType().Name, field)).SetValue(target, value);
            }
        }
    }
}
