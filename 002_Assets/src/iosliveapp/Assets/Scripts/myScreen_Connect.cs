/*
 * Connect screen whose parameterless Init shows or hides an optional serial button according to a
 * platform check.
 */
using UnityEngine;
using SELDEREX;

public class MyScreen_Connect : MyScreen
{
    [SerializeField] private GameObject serialButton;

    public void Start()
    {
        Debug.Log("MyScreen_Connect START!!!!");
    }

    override public void Init()
    {
        Debug.Log("MyScreen_Connect:Init");
        if (serialButton != null)
        {
            // The check returns true on every platform, so an assigned button is always made
            // active.
            serialButton.SetActive(IsSerialUiSupportedOnCurrentPlatform());
        }
    }

    private static bool IsSerialUiSupportedOnCurrentPlatform()
    {
        return true;
    }

}
