/*
 * Holds app-wide state and wires it to the BLE connection. Awake reads the developer-mode flag
 * from PlayerPrefs. Start subscribes to ConnectionManager: it stores error bytes, initialises
 * DeviceStatus, raises CartridgeRefreshEvent and hides the no-connection pop-up on connect, and
 * shows the pop-up on disconnect. The username comes from the sign-in service when signed in and
 * from the fallback otherwise. Setting isDevModeEnabled neither saves it nor updates any objects;
 * RefreshDevModeGameObjectListStates applies it.
 */
using SELDEREX;
using Unity.Services.Authentication;
using UnityEngine;
using UnityEngine.Events;

// The studio's app state: the signed-in user, developer mode, the device's error status and the UI state machine.
public class AppManager : Singleton<AppManager>
{
    public AppStateMachine appStateMachine = new AppStateMachine();
    public UnityEvent CartridgeRefreshEvent = new UnityEvent();
    public byte[] errorData = new byte[0];

    [SerializeField] private string fallbackUser = "Guest";
    [SerializeField] private Sprite fallbackIcon;
    [SerializeField] private GameObject noConnectionPopUp;
    [SerializeField] private GameObject[] devModeGameObjects = new GameObject[0];

    public bool isDevModeEnabled { get; set; }

    private void Awake()
    {
        isDevModeEnabled = PlayerPrefs.GetInt("isDevModeEnabled", 0) == 1;
    }

    private void Start()
    {
        // Without a ConnectionManager, none of the connection listeners are added, so errorData
        // stays empty and the pop-up never toggles.
        if (ConnectionManager.instance == null)
        {
            return;
        }

        // A null payload is replaced by an empty array, so errorData never holds null.
        ConnectionManager.instance.OnErrorUpdateResponse += data => errorData = data ?? new byte[0];
        ConnectionManager.instance.OnBLEConnected.AddListener(DeviceStatus.instance.Init);
        ConnectionManager.instance.OnBLEConnected.AddListener(CartridgeRefreshEvent.Invoke);
        ConnectionManager.instance.OnBLEConnected.AddListener(() => ShowNoConnection(false));
        ConnectionManager.instance.OnBLEDisconnected.AddListener(() => ShowNoConnection(true));
    }

    public string GetUsername()
    {
        return AuthenticationService.Instance.IsSignedIn ? LoginManager.signedInUsername : GetFallbackUser();
    }

    public Sprite GetUserIcon()
    {
        return fallbackIcon;
    }

    public string GetFallbackUser()
    {
        return fallbackUser;
    }

    public Sprite GetFallbackIcon()
    {
        return fallbackIcon;
    }

    public void ShowNoConnection(bool condition)
    {
        if (noConnectionPopUp != null)
        {
            noConnectionPopUp.SetActive(condition);
        }
    }

    public void RefreshDevModeGameObjectListStates()
    {
        foreach (GameObject devModeObject in devModeGameObjects)
        {
            devModeObject.SetActive(isDevModeEnabled);
        }
    }
}
