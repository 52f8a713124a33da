/*
 * Switches between manufacturing screens that are looked up by GameObject name. Init builds the
 * name-to-screen dictionary on its first call only, then shows defaultMFG and marks defaultButton
 * as the active button. LoadScreen hides every screen, activates the chosen one and calls Init on
 * the component that matches its name. OnClick does the same for a clicked button.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MFG_Menu : MonoBehaviour
{
	public GameObject defaultMFG;

	[SerializeField] private GameObject defaultButton;
	[SerializeField] private GameObject activeButton;

	[SerializeField] private GameObject[] mfgScreens;
	private Dictionary<string, GameObject> screenDictionary = new Dictionary<string, GameObject>();

	private bool firstRun = true;

	public static MFG_Menu instance;

	private void Awake()
	{
		instance = this;
	}

	private void Start()
	{
	}

	public void Init()
	{
		if (firstRun)
		{
			InitDictionairy();
			firstRun = false;
		}
		
		LoadScreen(defaultMFG);
		SetActiveButton(defaultButton);
	}

	private void InitDictionairy()
	{
		foreach (GameObject screen in mfgScreens)
		{
			// If two screens share a name, the later one wins. Until Init has run, the dictionary
			// is empty and LoadScreen(string) throws KeyNotFoundException.
			screenDictionary[screen.name] = screen;
		}
	}

	public void LoadScreen(string screenName)
	{
		LoadScreen(screenDictionary[screenName]);
	}

	public void LoadScreen(GameObject screen)
	{
		ResetMFG();
		screen.SetActive(true);

		// Names must match exactly. A screen with any other name is shown, but no component Init
		// is called.
		if(screen.name == "MaxT")
		{
			screen.GetComponent<MfgMaxT>().Init();
		}
		else if(screen.name == "Scents")
		{
			screen.GetComponent<MfgScentNames>().Init();
		}
		else if(screen.name == "General")
		{
			screen.GetComponent<MfgGeneral>().Init();
		}
		else if(screen.name == "Frequency")
		{
			screen.GetComponent<MfgFrequency>().Init();
		}
		else if(screen.name == "Mixer")
		{
			screen.GetComponent<MFGMixer>().Init();
		}
	}

	private void ResetMFG()
	{
		foreach (GameObject screen in mfgScreens)
		{
			screen.SetActive(false);
		}
	}

	public void OnClick(string name, GameObject button)
	{
		SetActiveButton(button);
		LoadScreen(name);
	}

	private void SetActiveButton(GameObject button)
	{
		// On the first call this re-enables whichever button was assigned in the inspector. The
		// new button is then disabled so it cannot be clicked again while its screen is shown.
		if (activeButton != null)
			activeButton.GetComponent<Button>().interactable = true;

		activeButton = button;
		activeButton.GetComponent<Button>().interactable = false;
	}
}
