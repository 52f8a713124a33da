/*
 * Labels a menu button with its configured name and passes that name to the shared hamburger menu
 * when clicked.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class HamburgerButton : MonoBehaviour
{	
	[SerializeField]

	TextMeshProUGUI text;

	[SerializeField]

	string buttonName;
	
	// Start is called before the first frame update
	void Start()
	{   
    // Only the DEBUG button is tinted, and only in internal builds.
    if(DeviceStatus.instance.internalApp && buttonName=="DEBUG"){ this.GetComponent<Image>().color= DeviceStatus.instance.pinkInternalColor;}
		text.text = buttonName;
		gameObject.name = buttonName;
	}

	public void OnClick()
	{
		HamburgerMenu.instance.DoFunction(buttonName);
	}
}
