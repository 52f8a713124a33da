/*
 * Lookup and small helpers for the mobile flow controller. They find scene objects by path,
 * including inactive ones, and search a subtree by exact or partial name. They locate buttons,
 * their icon and label, and rebind click listeners. They also build stable device keys and display
 * names, read intensity levels from button names, and map page values onto the pages this flow
 * shows. Every method here is stateless except NormalizeLegacyPage, which reads
 * mobileFirmwareUpdateExitPage. None of these methods change the hierarchy; Rebind and
 * RebindAllButtons are the only ones with side effects, and those are on button listeners.
 */
using System;
using System.Collections.Generic;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// The prefixes keep id keys and name keys apart, so a device named "abc" never shares a key
    /// with a device whose id is "abc".
    /// </summary>
    private const string DeviceKeyIdPrefix = "id:";
    private const string DeviceKeyNamePrefix = "name:";

    private static bool InMobileScene()
    {
        // The comparison is ordinal and case-sensitive, so the scene name must match SceneName
        // exactly.
        return string.Equals(SceneManager.GetActiveScene().name, SceneName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Paths are tried in array order, and the first one that resolves wins. Null or blank entries
    /// are skipped; a null array gives null.
    /// </summary>
    private static Transform FindFirstByPath(string[] paths)
    {
        if (paths == null)
        {
            return null;
        }

        GameObject[] sceneRoots = SceneManager.GetActiveScene().GetRootGameObjects();
        for (int i = 0; i < paths.Length; i++)
        {
            string path = paths[i];
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            GameObject active = GameObject.Find(path);
            if (active != null)
            {
                return active.transform;
            }

            // GameObject.Find skips inactive objects, so walk the scene roots as well.
            int slash = path.IndexOf('/');
            // Example: "Canvas/Pages/Home" splits into root "Canvas" and child path "Pages/Home",
            // and Transform.Find then reaches the child even when it is inactive. A path with no
            // slash matches only a scene root. In contrast, GameObject.Find with the same bare
            // name searches active objects at any depth.
            string rootName = slash < 0 ? path : path.Substring(0, slash);
            string childPath = slash < 0 ? null : path.Substring(slash + 1);
            for (int rootIndex = 0; rootIndex < sceneRoots.Length; rootIndex++)
            {
                GameObject root = sceneRoots[rootIndex];
                if (root == null || !string.Equals(root.name, rootName, StringComparison.Ordinal))
                {
                    continue;
                }

                Transform found = string.IsNullOrEmpty(childPath) ? root.transform : root.transform.Find(childPath);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Depth-first and pre-order: the root is tested first, then each child subtree in child order.
    /// The first exact, case-sensitive match is returned.
    /// </summary>
    private static Transform FindDeepExact(Transform root, string exactName)
    {
        if (root == null || string.IsNullOrEmpty(exactName))
        {
            return null;
        }

        if (string.Equals(root.name, exactName, StringComparison.Ordinal))
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindDeepExact(root.GetChild(i), exactName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private static Transform FindDeepContains(Transform root, string partialName)
    {
        if (root == null || string.IsNullOrEmpty(partialName))
        {
            return null;
        }

        // An exact match wins, so "…Permissions Check" does not resolve to "…Permissions Check Error".
        Transform exact = FindDeepExact(root, partialName);
        // Both searches cover the whole subtree, so an exact match deep in the tree beats a
        // partial match near the root.
        return exact != null ? exact : FindDeepContainsRecursive(root, partialName);
    }

    /// <summary>
    /// There is no null or empty check here; FindDeepContains guards both. An empty partialName
    /// would match every name, because IndexOf("") returns 0.
    /// </summary>
    private static Transform FindDeepContainsRecursive(Transform root, string partialName)
    {
        if (root.name.IndexOf(partialName, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return root;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform found = FindDeepContainsRecursive(root.GetChild(i), partialName);
            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    private static Button FindFirstButton(Transform root, string exactName)
    {
        if (root == null || string.IsNullOrEmpty(exactName))
        {
            return null;
        }

        // Passing true includes inactive buttons and the root's own Button. The array is in
        // depth-first order, so the first button with that exact name wins.
        Button[] buttons = root.GetComponentsInChildren<Button>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] != null && string.Equals(buttons[i].name, exactName, StringComparison.Ordinal))
            {
                return buttons[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Only descendants are tested, not root itself. The recursion continues below a match, so
    /// nested objects that share the name are all added. Results are appended to output, which is
    /// never cleared.
    /// </summary>
    private static void FindChildrenByExactName(Transform root, string exactName, List<Transform> output)
    {
        if (root == null || output == null || string.IsNullOrEmpty(exactName))
        {
            return;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (string.Equals(child.name, exactName, StringComparison.Ordinal))
            {
                output.Add(child);
            }

            FindChildrenByExactName(child, exactName, output);
        }
    }

    /// <summary>
    /// Same contract as FindChildrenByExactName but one level deep; grandchildren are never added.
    /// </summary>
    private static void GetDirectChildrenByExactName(Transform root, string exactName, List<Transform> output)
    {
        if (root == null || output == null || string.IsNullOrEmpty(exactName))
        {
            return;
        }

        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (string.Equals(child.name, exactName, StringComparison.Ordinal))
            {
                output.Add(child);
            }
        }
    }

    private static GameObject ToGameObject(Transform target)
    {
        return target != null ? target.gameObject : null;
    }

    private static TMP_Text FindDetectedDevicesHeading(Transform page)
    {
        if (page == null)
        {
            return null;
        }

        TMP_Text[] labels = page.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < labels.Length; i++)
        {
            TMP_Text label = labels[i];
            if (label == null)
            {
                continue;
            }

            string text = label.text != null ? label.text.Trim() : string.Empty;
            // A label qualifies by trimmed text starting with the heading, case-insensitively, or
            // by its object name containing it. The first label in hierarchy order wins.
            if (text.StartsWith(DetectedDevicesHeading, StringComparison.OrdinalIgnoreCase)
                || label.name.IndexOf(DetectedDevicesHeading, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return label;
            }
        }

        return null;
    }

    private static Image ResolveButtonIcon(Button button)
    {
        if (button == null)
        {
            return null;
        }

        Image fallback = null;
        Image[] images = button.GetComponentsInChildren<Image>(true);
        for (int i = 0; i < images.Length; i++)
        {
            Image image = images[i];
            // The skipped images are the button's own image, its target graphic, and anything
            // inside an active-tab indicator. Those would otherwise be picked up as the icon.
            if (image == null
                || image.transform == button.transform
                || image == button.targetGraphic
                || IsUnderBottomNavigationIndicator(image.transform, button.transform))
            {
                continue;
            }

            // An image whose name contains "Icon" returns at once. Otherwise the first remaining
            // image is kept as the fallback, and the result is null when every image was skipped.
            if (image.name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return image;
            }

            if (fallback == null)
            {
                fallback = image;
            }
        }

        return fallback;
    }

    private static bool IsUnderBottomNavigationIndicator(Transform target, Transform stopAt)
    {
        // The walk stops before stopAt, so an indicator on the button itself does not count. If
        // target is not below stopAt, the walk continues to the scene root.
        for (Transform current = target; current != null && current != stopAt; current = current.parent)
        {
            if (string.Equals(current.name, "Navigation Active Tab Indicator", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static TMP_Text ResolveButtonLabel(Button button)
    {
        // This can return a TMP_Text on the button object itself, and inactive children count too.
        return button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
    }

    private static ConnectionManager GetManager()
    {
        return ConnectionManager.instance;
    }

    private static bool IsManagerConnected()
    {
        ConnectionManager manager = GetManager();
        // Returns false when there is no ConnectionManager instance.
        return manager != null && manager.isConnected;
    }

    private static string BuildDeviceKey(CrossPlatformDevice device)
    {
        return device != null ? BuildDeviceKey(device.deviceName, device.deviceId) : string.Empty;
    }

    private static string BuildDeviceKey(string deviceName, string deviceId)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            // The id is preferred and normalised: " AB:CD " becomes "id:ab:cd". Only when the id
            // is blank does the name key apply, such as "name:ION 1", which keeps the name's case.
            // A null device gives an empty key, which matches neither form.
            return DeviceKeyIdPrefix + deviceId.Trim().ToLowerInvariant();
        }

        return DeviceKeyNamePrefix + (deviceName ?? string.Empty).Trim();
    }

    private static string DeviceDisplayName(CrossPlatformDevice device)
    {
        if (device == null)
        {
            return EmptyDeviceNameFallback;
        }

        if (!string.IsNullOrWhiteSpace(device.deviceName))
        {
            return device.deviceName.Trim();
        }

        // The order is trimmed name, then trimmed id, then EmptyDeviceNameFallback, so the result
        // is never empty unless the fallback is.
        return !string.IsNullOrWhiteSpace(device.deviceId) ? device.deviceId.Trim() : EmptyDeviceNameFallback;
    }

    private static void Rebind(Button button, UnityAction action)
    {
        if (button == null)
        {
            return;
        }

        // RemoveAllListeners clears only listeners added in code, not those set in the Inspector.
        // Rebinding therefore replaces earlier code listeners instead of stacking them. A null
        // action leaves the button with no code listener.
        button.onClick.RemoveAllListeners();
        if (action != null)
        {
            button.onClick.AddListener(action);
        }
    }

    private static void RebindAllButtons(Transform root, string exactName, UnityAction action)
    {
        if (root == null || string.IsNullOrEmpty(exactName))
        {
            return;
        }

        // Every match is rebound, including inactive buttons and the root's own Button.
        Button[] buttons = root.GetComponentsInChildren<Button>(true);
        for (int i = 0; i < buttons.Length; i++)
        {
            if (buttons[i] != null && string.Equals(buttons[i].name, exactName, StringComparison.Ordinal))
            {
                Rebind(buttons[i], action);
            }
        }
    }

    private static int ParseIntensityLevel(string buttonName)
    {
        if (string.IsNullOrEmpty(buttonName))
        {
            return 0;
        }

        // Reads the digits after the first "Level", case-insensitively, skipping spaces.
        // "Intensity Level 3" and "level3" give 3. "Level10" reads 10 and gives 0, as does "Level"
        // with no digits after it. 0 means no valid level.
        int index = buttonName.IndexOf("Level", StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return 0;
        }

        index += "Level".Length;
        while (index < buttonName.Length && buttonName[index] == ' ')
        {
            index++;
        }

        int level = 0;
        while (index < buttonName.Length && char.IsDigit(buttonName[index]))
        {
            level = level * 10 + (buttonName[index] - '0');
            index++;
        }

        return level >= 1 && level <= 4 ? level : 0;
    }

    private static float ResolveIntensityScalar(int level)
    {
        // Levels 1 to 4 map to 0.25, 0.5, 0.75 and 1. Values outside that range are clamped first,
        // so 0 gives 0.25 and 7 gives 1.
        return Mathf.Clamp(level, 1, 4) / 4f;
    }

    private Page NormalizeLegacyPage(Page page)
    {
        // Page names from another form of the flow stand for the pages this flow shows.
        switch (page)
        {
            case Page.Headset:
                return Page.DeviceSelect;
            case Page.Searching:
                return Page.Scanning;
            case Page.MobileUpToDate:
                // This mapping reads an instance field, which is why the method is not static.
                return mobileFirmwareUpdateExitPage;
            case Page.PermissionsCheckQuestionOne:
                return Page.PermissionsCheck;
            default:
                return page;
        }
    }
}
