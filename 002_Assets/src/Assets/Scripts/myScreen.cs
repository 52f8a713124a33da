using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SELDEREX;

public class MyScreen : MonoBehaviour    
{
    /// <summary>
    /// Sometimes desktop app has a differnt connection process than the mobile app,
    /// so this tells the app if this apge is a desktop-only app
    /// Not to be confused with "Development Build".
    /// </summary>
    public bool internalApp = false;

    /// <summary>
    /// A call with no arguments binds to Init() rather than this overload, so this runs only when a
    /// string is passed.
    /// </summary>
    virtual public void Init(string specialMess = "")
    {
        Debug.Log("MyScreen:Init");
    }

    virtual public void Init()
    {
        Debug.Log("MyScreen:Init NO parameter!!!!!!!!!!!!!!!");
    }

    virtual public void Init(bool shouldRefresh) 
    {
        Debug.Log("MyScreen:Init (refresh)");
    }

}
