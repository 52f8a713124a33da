using System;
using System.Reflection;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Quarira.Host.SceneBuilder;

namespace Quarira.Host
{
    // Scene MainMobile: the objects MainMobileFlowController and the cards look up by name or path and do not make
    // themselves (the onboarding pages, the Preferences UI, the loading blocker and the calibration pages are built
    // by the flow at run time), plus the components the scene holds.
    public static partial class Scenes
    {
        private static void BuildMainMobile()
        {
            MainMobileScene.Build();
        }

        // Helpers kept in their own class so that other scenes' builders may use the same names.
        private static class MainMobileScene
        {
            private const string MobileCanvas = "Canvas";
            private const string MobileHome = MobileCanvas + "/Mobile Screen Home Screen - with";
            private const string MobileHomeContainer = MobileHome + "/Container Mobile Home Screen";
            private const string MobileHomeContent = MobileHomeContainer + "/scroll - ScrollView Mobile Home/Viewport/Content Mobile Home Screen";
            private const string MobileHomeCards = MobileHomeContent + "/Container Mobile Home Screen Fun";
            private const string MobileCassetteRow = MobileHome + "/Mobile Drawer Modal Cassette Det/scroll - ScrollView/Viewport/Content Mobile Details List of S/Mobile List Item Scent Details";
            private const string MobileScentLab = MobileCanvas + "/Mobile Screen Scent Lab - 022720";
            private const string MobileScentLabContent = MobileScentLab + "/scroll - ScrollView Mobile Scent/Viewport/Content Mobile Scent Lab";
            private const string MobileBle = MobileCanvas + "/Mobile BLE Scanning & Device Sel";
            private const string MobileScanning = MobileBle + "/Mobile Screen BLE Scanning";

            private static readonly Type[] Plain = Type.EmptyTypes;
            private static readonly Type[] Picture = { typeof(Image) };
            private static readonly Type[] Label = { typeof(TextMeshProUGUI) };
            private static readonly Type[] Press = { typeof(Image), typeof(Button) };
            private static readonly Type[] Scroll = { typeof(ScrollRect) };

            // Path (parents first, in sibling order) and the components the code reads from it.
            private static readonly (string Path, Type[] Components)[] MainMobileObjects =
            {
                (MobileCanvas, new[] { typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster) }),

                // Home: top navigation, device overlay, scroll content with hero and cards, bottom navigation, cassette drawer.
                (MobileHome, Plain),
                (MobileHomeContainer, new[] { typeof(VerticalLayoutGroup) }),
                (MobileHomeContainer + "/Navigation Top Navigation Mobile", new[] { typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter) }),
                (MobileHomeContainer + "/Navigation Top Navigation Mobile/Container Mobile Top Navigation", new[] { typeof(HorizontalLayoutGroup) }),
                (MobileHomeContainer + "/Navigation Top Navigation Mobile/Container Mobile Top Navigation/btn - Button Device Selector", Press),
                (MobileHomeContainer + "/Navigation Top Navigation Mobile/Container Mobile Top Navigation/btn - Button Device Selector/Button Text Devi", Label),
                (MobileHomeContainer + "/Navigation Top Navigation Mobile/Container Mobile Top Navigation/btn - Button Device Selector/Icon keyboard_arrow_down", Picture),
                (MobileHomeContainer + "/Navigation Top Navigation Mobile/Container Mobile Top Navigation/btn - Button Notifications", Press),
                (MobileHomeContainer + "/Overlay Device Selection and Add", Picture),
                (MobileHomeContainer + "/Overlay Device Selection and Add/btn - Button Select Device", Press),
                (MobileHomeContainer + "/Overlay Device Selection and Add/btn - Button Select Device/Button Text Curr", Label),
                (MobileHomeContainer + "/Overlay Device Selection and Add/btn - Button Add new Quarira devic", Press),
                (MobileHomeContainer + "/scroll - ScrollView Mobile Home", Scroll),
                (MobileHomeContent, Plain),
                (MobileHomeContent + "/Container Mobile Hero Visual and", Plain),
                (MobileHomeContent + "/Container Mobile Hero Visual and/img - Visual DeviceHero", Picture),
                (MobileHomeContent + "/Container Mobile Hero Visual and/Button Text Omar", Label),
                (MobileHomeContent + "/Container Mobile Hero Visual and/Text Body Battery", Label),
                (MobileHomeContent + "/Container Mobile Hero Visual and/Icon bluetooth_connected", Picture),
                (MobileHomeCards, new[] { typeof(CassetteStatusCardController) }),
                (MobileHomeCards + "/Card Cassette Status Green Mobil", Plain),
                (MobileHomeCards + "/Card Cassette Action Status Yell", Plain),
                (MobileHomeCards + "/Card Cassette Action Status Yell/Text Body Yellow", Label),
                (MobileHomeCards + "/Card Cassette Action Status Yell/btn - Button See Cassette Detail", Press),
                (MobileHomeCards + "/Card Cassette Action Status Red", Plain),
                (MobileHomeCards + "/Card Cassette Action Status Red/Text Body Red", Label),
                (MobileHomeCards + "/Card Cassette Action Status Red/btn - Button See Cassette Detail", Press),
                (MobileHomeCards + "/Card Container Mobile Scent Inte/Card Content Scent Intensity Sel/btn - Button Level 1 Scent Inten", Press),
                (MobileHomeCards + "/Card Container Mobile Scent Inte/Card Content Scent Intensity Sel/btn - Button Level 2 Scent Inten", Press),
                (MobileHomeCards + "/Card Container Mobile Scent Inte/Card Content Scent Intensity Sel/btn - Button Level 3 Scent Inten", Press),
                (MobileHomeCards + "/Card Container Mobile Scent Inte/Card Content Scent Intensity Sel/btn - Button Level 4 Scent Inten", Press),
                (MobileHomeCards + "/Card Mobile Top Scents", Plain),
                (MobileHomeContent + "/btn - Play Demo", Press),
                (MobileHomeContainer + "/Navigation BottomNavigationMobil", Plain),
                (MobileHome + "/Mobile Overlay", Picture),
                (MobileHome + "/Mobile Drawer Modal Cassette Det", Plain),
                (MobileHome + "/Mobile Drawer Modal Cassette Det/btn - Button Exit Modal", Press),
                (MobileHome + "/Mobile Drawer Modal Cassette Det/btn - Button Exit Modal/Icon Exit X", Picture),
                (MobileHome + "/Mobile Drawer Modal Cassette Det/Container Mobile Cassette Detail/Text Body Casset", Label),
                (MobileHome + "/Mobile Drawer Modal Cassette Det/Container Mobile Cassette Detail/Text Mobile Body", Label),
                (MobileHome + "/Mobile Drawer Modal Cassette Det/scroll - ScrollView", Scroll),
                (MobileHome + "/Mobile Drawer Modal Cassette Det/scroll - ScrollView/Viewport/Content Mobile Details List of S", Plain),
                (MobileCassetteRow, new[] { typeof(ScentGaugeStatusItem) }),
                (MobileCassetteRow + "/img - Scent Graphic", Picture),
                (MobileCassetteRow + "/Text Body Scent", Label),
                (MobileCassetteRow + "/Text Body Percent", Label),
                (MobileCassetteRow + "/ScentUsageBar", new[] { typeof(Slider) }),

                // Scent Lab: the legacy base container (kept hidden by the flow), top navigation, the card list, modals.
                (MobileScentLab, Plain),
                (MobileScentLab + "/Container Mobile Scent Lab", Plain),
                (MobileScentLab + "/Navigation Top Navigation Mobile/Container Mobile Top Navigation/btn - Button Device Selector", Press),
                (MobileScentLab + "/Navigation Top Navigation Mobile/Container Mobile Top Navigation/btn - Button Notifications", Press),
                (MobileScentLab + "/scroll - ScrollView Mobile Scent", Scroll),
                (MobileScentLabContent, new[] { typeof(ScentLabCardListController) }),
                (MobileScentLabContent + "/Container Available Scents to Sa/Content Available Scent Samples", Plain),
                (MobileScentLabContent + "/Link Learn More about Scent Scie", Label),
                (MobileScentLab + "/Navigation BottomNavigationMobil", Plain),
                (MobileScentLab + "/Mobile Overlay", Picture),
                (MobileScentLab + "/Mobile Drawer Modal Scent Detail", Plain),
                (MobileScentLab + "/Mobile Drawer Modal Scent Detail/scroll - ScrollView Mobile Scent", Scroll),
                (MobileScentLab + "/Mobile Drawer Modal Scent Detail/btn - Button Level 1 Scent Inten", Press),
                (MobileScentLab + "/Mobile Drawer Modal Scent Detail/btn - Button Level 2 Scent Inten", Press),
                (MobileScentLab + "/Mobile Drawer Modal Scent Detail/btn - Button Level 3 Scent Inten", Press),
                (MobileScentLab + "/Mobile Drawer Modal Scent Detail/btn - Button Level 4 Scent Inten", Press),
                (MobileScentLab + "/Dialog Mobile Modal Check Unchec", Plain),
                (MobileScentLab + "/Dialog Mobile Modal Check Checke", Plain),

                // BLE: logo intro, pairing start (its content is built by the flow), scanning, pairing and select pages.
                (MobileBle, Plain),
                (MobileBle + "/Mobile Screen Logo Open Start", Plain),
                (MobileBle + "/Mobile Screen Logo Open End", Plain),
                (MobileBle + "/Mobile Screen Pairing Start", Plain),
                (MobileScanning + "/btn - Button Mobile Back", Press),
                (MobileScanning + "/Container Mobile BLE Scanning/Text Detected Devices", Label),
                (MobileScanning + "/Container Mobile BLE Scanning/Container Detected Devices List", Plain),
                (MobileBle + "/Mobile Screen BLE Pairing/btn - Button Mobile Back", Press),
                (MobileBle + "/Mobile Screen BLE Pairing/Container Detected Devices List", Plain),
                (MobileBle + "/Mobile Screen BLE Device Select/Container Detected Devices List", Plain),
            };

            // The four bottom-navigation tabs (Home and Scent Lab each have a bar): icon, label, and the active-tab indicator under Home.
            private static readonly string[] MobileTabs =
            {
                "btn - Button Navigate to Home", "btn - Button Navigate to Scent L", "btn - Button Navigate to Browse ", "btn - Button Navigate to App Pre",
            };

            public static void Build()
            {
                Add<Camera>("Main Camera").gameObject.tag = "MainCamera";
                // On the phone nothing answers at the desktop companion bridge's 127.0.0.1:8080 (a desktop scene here may).
                Add<ConnectionManager>("ConnectionManager").AutoPreferCompanionBridge = false;
                Add<DeviceStatus>("DeviceStatus");
                Add<QuariraAppManager>("QuariraAppManager");
                Add<OdorCatalogDatabase>("OdorCatalogDatabase");
                Add<NotificationsManager>("NotificationsManager");
                Add<MCUBootDFU>("MCUBootDFU");
                Add<IONUploadManager>("IONUploadManager");

                foreach ((string path, Type[] components) in MainMobileObjects)
                {
                    Ui(path, components);
                }

                foreach (string bar in new[] { MobileHomeContainer, MobileScentLab })
                {
                    foreach (string tab in MobileTabs)
                    {
                        string button = bar + "/Navigation BottomNavigationMobil/" + tab;
                        Ui(button, Press);
                        Ui(button + "/Icon", Picture);
                        Ui(button + "/Text Label", Label);
                    }

                    Ui(bar + "/Navigation BottomNavigationMobil/" + MobileTabs[0] + "/Navigation Active Tab Indicator", Picture);
                }

                // Cards the scene holds: three top-scent previews on Home, one Scent Lab card (the list clones it into its rows).
                for (int i = 1; i <= 3; i++)
                {
                    AddScentCard<ScentPreviewCardController>(MobileHomeCards + "/Card Mobile Top Scents/Card Scent Preview " + i);
                }

                Transform scentRows = Ui(MobileScentLabContent + "/Container Available Scents to Sa").transform;
                for (int row = 2; row <= 4; row++)
                {
                    new GameObject("Content Available Scent Samples", typeof(RectTransform)).transform.SetParent(scentRows, false);
                }

                AddScentCard<ScentLabScentCardController>(MobileScentLabContent + "/Container Available Scents to Sa/Content Available Scent Samples/Card Scent For ScentLab");
                Ui(MobileScentLabContent + "/Container Available Scents to Sa/Content Available Scent Samples/Card Scent For ScentLab/btn - Button Scent Category Info", Press);

                ConnectScrollView(MobileHomeContainer + "/scroll - ScrollView Mobile Home");
                ConnectScrollView(MobileHome + "/Mobile Drawer Modal Cassette Det/scroll - ScrollView");
                ConnectScrollView(MobileScentLab + "/scroll - ScrollView Mobile Scent");

                AddEventSystem();

                // The detected-device row prefabs (Resources/Mobile/DetectedDeviceRow_*), which the flow clones into the lists.
                var flow = Add<MainMobileFlowController>("MainMobileFlowController");
                SetSerialized(flow, "scanningRowPrefab", RowPrefab("DetectedDeviceRow_Scanning"));
                SetSerialized(flow, "pairingRowPrefab", RowPrefab("DetectedDeviceRow_Pairing"));
                SetSerialized(flow, "selectRowPrefab", RowPrefab("DetectedDeviceRow_Select"));
            }

            private static T Add<T>(string name) where T : Component
            {
                return new GameObject(name).AddComponent<T>();
            }

            private static void AddScentCard<T>(string path) where T : Component
            {
                Ui(path, typeof(T));
                Ui(path + "/btn - Button Play Scent", Press);
                Ui(path + "/Text Body Scent", Label);
            }

            private static void ConnectScrollView(string path)
            {
                ScrollRect scroll = Ui<ScrollRect>(path);
                Transform viewport = Ui(path + "/Viewport").transform;
                scroll.viewport = (RectTransform)viewport;
                scroll.content = viewport.childCount > 0 ? (RectTransform)viewport.GetChild(0) : (RectTransform)Ui(path + "/Viewport/Content").transform;
            }

            // A prefab asset: an inactive object outside the canvas that Instantiate clones (the flow activates each clone).
            private static MobileDetectedDeviceRowView RowPrefab(string name)
            {
                GameObject row = Ui(name, typeof(MobileDetectedDeviceRowView));
                Ui(name + "/Text Device Name", Label);
                Ui(name + "/btn - Connect", Press);
                Ui(name + "/Spinner", Picture);
                Ui(name + "/Check", Picture);
                row.SetActive(false);
                return row.GetComponent<MobileDetectedDeviceRowView>();
            }

            // A private [SerializeField] that the scene file sets and no public member does.
            private static void SetSerialized(object target, string field, object value)
            {
                target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
            }
        }
    }
}
