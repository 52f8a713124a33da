/*
 * Opens the serialized screen through ScreenManager when the button is pressed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

public class ConnectButton : MonoBehaviour
{
	[SerializeField] GameObject screenToLoad;
	[SerializeField] string type;

	public void LoadScreen()
	{
		Debug.Log("LoadScreen()!!!");
		ScreenManager.instance.LoadScreen(screenToLoad, "");
	}
}
