using System.Collections.Generic;
using SELDEREX;
using UnityEngine;
using UnityEngine.UIElements;

namespace Quarira.Host
{
    // Scenes Minigames and ScentMatch: UI Toolkit screens whose views (Resources/Minigames/*.uxml) their UIDocuments
    // clone, the device connection, the scent catalog and the scent debug overlay.
    public static partial class Scenes
    {
        // The menu and the Scent Match screen, switched by the ScreenManager (the menu first).
        private static void BuildMinigames()
        {
            AddGameServices();
            var screens = new GameObject("ScreenManager").AddComponent<ScreenManager>();
            GameObject menu = AddUiToolkitScreen<MinigamesMenu>("Screen_MinigamesMenu", "MinigamesMenu", screens.transform);
            AddUiToolkitScreen<ScentMatchGame>("Screen_ScentMatch", "ScentMatchGame", screens.transform);
            SetFields(screens, new Dictionary<string, object> { ["firstScreen"] = menu });
        }

        // The standalone Scent Match scene; its exit loads MainMobile. Its ConnectionManager reaches the device on its own
        // (the inspector's serial auto-connect).
        private static void BuildScentMatch()
        {
            ConnectionManager manager = AddGameServices();
            manager.EnableSerial = true;
            manager.SerialAutoConnect = true;
            AddUiToolkitScreen<ScentMatchApp>("ScentMatchApp", "ScentMatchApp", null).SetActive(true);
        }

        private static ConnectionManager AddGameServices()
        {
            var manager = new GameObject("ConnectionManager").AddComponent<ConnectionManager>();
            new GameObject("OdorCatalogDatabase").AddComponent<OdorCatalogDatabase>();
            var overlay = new GameObject("ScentDebugOverlay");
            overlay.AddComponent<UIDocument>();
            overlay.AddComponent<ScentDebugOverlay>();
            return manager;
        }

        // An inactive object with a UIDocument showing Resources/Minigames/VIEW.uxml and the screen's controller.
        private static GameObject AddUiToolkitScreen<T>(string name, string view, Transform parent) where T : Component
        {
            var screen = new GameObject(name);
            screen.SetActive(false);
            screen.transform.SetParent(parent, false);
            screen.AddComponent<UIDocument>().visualTreeAsset = Resources.Load<VisualTreeAsset>("Minigames/" + view);
            screen.AddComponent<T>();
            return screen;
        }
    }
}
