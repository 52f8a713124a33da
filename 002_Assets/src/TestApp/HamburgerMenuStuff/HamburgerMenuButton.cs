using UnityEngine;
using UnityEngine.UI;


public class HamburgerMenuButton : MonoBehaviour
{
   
    HamburgerMenu hamburgerMenu;
    // Start is called before the first frame update
    void Start()
    {
        // The menu is found by name once in Start, so renaming "Hamburger_Menu" breaks this
        // lookup.
        hamburgerMenu = GameObject.Find("Hamburger_Menu").GetComponent<HamburgerMenu>();
        
        GetComponent<Button>().onClick.AddListener(() => {
            hamburgerMenu.Toggle();
        });
    }

    
}
