using System.Collections;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The OS notification permission as the app asks for it. The user's answer
/// is stored (granted or denied) and handed to QuariraPreferencesService, which
/// turns the notification categories on or off to match; a request is pending
/// from the ask until the OS answers. Placed in the app's scenes; callers reach
/// it through the static instance.
/// This build has no OS permission prompt (Unity's mobile notification
/// plug-in is not part of it): a request is answered on the next frame as
/// granted, the answer a desktop OS gives to app notifications.
/// </summary>
public class NotificationsManager : MonoBehaviour
{
    private const string PermissionGrantedKey = "quarira_notifications_permission_granted";

    public static NotificationsManager instance;

    private bool permissionRequestPending;
    private Coroutine permissionRequestRoutine;

    public static bool HasStoredNotificationPreference()
    {
        return PlayerPrefs.HasKey(PermissionGrantedKey);
    }

    public static bool GetStoredNotificationsGranted()
    {
        return PlayerPrefs.GetInt(PermissionGrantedKey, 0) == 1;
    }

    /// <summary>Asks the push subscription to follow the stored permission and notification preferences.</summary>
    public static void SyncExternalNotificationSubscriptionFromPreferences()
    {
        // This build has no push provider, so there is no device push token to hand over.
        QuariraPushSubscriptionService.RequestSync(string.Empty);
    }

    private void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(this);
            return;
        }

        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public bool HasGrantedNotifications()
    {
        return GetStoredNotificationsGranted();
    }

    public bool IsNotificationPermissionRequestPending()
    {
        return permissionRequestPending;
    }

    /// <summary>The user accepted the app's own prompt: ask the OS.</summary>
    public void GrantNotifications()
    {
        BeginPermissionRequest();
    }

    /// <summary>The user turned notifications on in the preferences: ask the OS unless it already agreed.</summary>
    public void RequestNotificationsFromPreferences()
    {
        if (GetStoredNotificationsGranted())
        {
            return;
        }

        BeginPermissionRequest();
    }

    public async Task<bool> GrantDesktopNotificationsAsync()
    {
        BeginPermissionRequest();
        while (permissionRequestPending && this != null)
        {
            await Task.Yield();
        }

        return GetStoredNotificationsGranted();
    }

    public void DenyNotifications()
    {
        if (permissionRequestRoutine != null)
        {
            StopCoroutine(permissionRequestRoutine);
            permissionRequestRoutine = null;
        }

        ResolvePermission(false);
    }

    private void BeginPermissionRequest()
    {
        if (permissionRequestPending)
        {
            return;
        }

        permissionRequestPending = true;
        permissionRequestRoutine = StartCoroutine(RequestOsPermission());
    }

    private IEnumerator RequestOsPermission()
    {
        yield return null;
        permissionRequestRoutine = null;
        ResolvePermission(true);
    }

    private void ResolvePermission(bool granted)
    {
        permissionRequestPending = false;
        PlayerPrefs.SetInt(PermissionGrantedKey, granted ? 1 : 0);
        PlayerPrefs.Save();
        Debug.Log("[NotificationsManager] Notification permission " + (granted ? "granted." : "denied."));

        QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
        if (preferences != null)
        {
            // SyncNotificationPermissionPreference also resyncs the push subscription.
            preferences.SyncNotificationPermissionPreference(granted, granted);
        }
        else
        {
            SyncExternalNotificationSubscriptionFromPreferences();
        }
    }
}
