/*
 * Forwards a click to the MFG_Menu object's component, passing this object's name and the object
 * itself.
 */
using UnityEngine;

public class MFGButton : MonoBehaviour
{
    public void OnClick()
    {
        GameObject.Find("MFG_Menu").GetComponent<MFG_Menu>().OnClick(gameObject.name, gameObject);
    }
}
