/*
 * Keeps a name-to-object map of screens, built in Awake from the serialized list first and then
 * from child objects whose names start with "Screen_". Every load, whether by name or by object,
 * goes through Show, which turns off every other known screen and the current one. It then appends
 * the screen to screenHistory and runs InitScreen on it. Back pops the last history entry and
 * shows the one below it again, without appending it a second time. Start opens firstScreen only
 * when nothing has been loaded yet.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Switches the app's screens: the Screen_* objects under this object (or in the screens list).
/// One screen is active at a time; each load is kept in the history so Back returns to the one before.
/// </summary>
public class ScreenManager : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake with no duplicate check, so the last ScreenManager to wake is the one
    /// callers reach.
    /// </summary>
    public static ScreenManager instance;

    [SerializeField] private GameObject[] screens;
    [SerializeField] private GameObject firstScreen;

    /// <summary>
    /// Gets one entry per load, repeats included: loading the same screen twice means Back shows
    /// that screen again.
    /// </summary>
    public List<GameObject> screenHistory = new List<GameObject>();

    private readonly Dictionary<string, GameObject> screenDictionary = new Dictionary<string, GameObject>();
    private GameObject currentScreen;

    private void Awake()
    {
        instance = this;

        if (screens != null)
        {
            // Listed screens go in first; if two share a name, the later one replaces the earlier.
            foreach (GameObject screen in screens)
            {
                screenDictionary[screen.name] = screen;
            }
        }

        foreach (Transform child in transform)
        {
            // Children only fill gaps, so a listed screen keeps its name slot over a child with
            // the same name.
            if (child.name.StartsWith("Screen_") && !screenDictionary.ContainsKey(child.name))
            {
                screenDictionary[child.name] = child.gameObject;
            }
        }
    }

    private void Start()
    {
        // Skipped when a screen was already loaded before Start ran, so an earlier LoadScreen call
        // is not overridden.
        if (firstScreen != null && currentScreen == null)
        {
            LoadScreen(firstScreen);
        }
    }

    public GameObject GetScreen(string screenName)
    {
        screenDictionary.TryGetValue(screenName, out GameObject screen);
        return screen;
    }

    public void LoadScreen(string screenName, string specialMess = "")
    {
        GameObject screen = GetScreen(screenName);
        // An unknown name only logs; the history and the visible screen stay as they were.
        if (screen == null)
        {
            Debug.LogWarning("ScreenManager: no screen named " + screenName);
            return;
        }

        LoadScreen(screen, specialMess);
    }

    public void LoadScreen(GameObject screen, string specialMess = "")
    {
        // Show runs before Init, so the screen is already active when its Init runs.
        Show(screen);
        screenHistory.Add(screen);
        InitScreen(screen, specialMess);
    }

    public void Back()
    {
        // With one or no entries there is nothing to go back to, so the first screen stays.
        if (screenHistory.Count < 2)
        {
            return;
        }

        // Example: history [Intro, Home, Settings] becomes [Intro, Home], and Home is shown and
        // initialised again with no message.
        screenHistory.RemoveAt(screenHistory.Count - 1);
        GameObject previous = screenHistory[screenHistory.Count - 1];
        Show(previous);
        InitScreen(previous, "");
    }

    private void Show(GameObject screen)
    {
        foreach (GameObject other in screenDictionary.Values)
        {
            if (other != screen)
            {
                other.SetActive(false);
            }
        }

        // Also covers a screen that was loaded by object but never registered in the dictionary,
        // which the loop above does not see.
        if (currentScreen != null && currentScreen != screen)
        {
            currentScreen.SetActive(false);
        }

        screen.SetActive(true);
        currentScreen = screen;
    }

    private static void InitScreen(GameObject screen, string specialMess)
    {
        // The intro screen runs its connect sequence each time it is loaded.
        screen.GetComponent<IntroAnimation>()?.Init();
        MyScreen myScreen = screen.GetComponent<MyScreen>();
        if (myScreen == null)
        {
            return;
        }

        // Back always passes "", so a screen reached through Back gets the no-argument Init.
        if (string.IsNullOrEmpty(specialMess))
        {
            myScreen.Init();
        }
        else
        {
            myScreen.Init(specialMess);
        }
    }
}
