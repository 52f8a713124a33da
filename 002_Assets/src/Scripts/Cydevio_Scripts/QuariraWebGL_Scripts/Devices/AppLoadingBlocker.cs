using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// The app-wide "Loading" overlay. Each caller holds it with its own token
/// (Show) and releases that token (Hide); the overlay stays up while any token
/// is held and shows the message of the latest hold. Showing a held token again
/// renews its message and timeout. A token whose timeout passes is released by
/// itself, so a caller that never hides cannot lock the UI.
/// The component sits on the overlay object (full-screen image, canvas group,
/// "Loading Text" label) that the mobile flow builds; the holds are counted
/// even while no overlay exists, and an overlay made later picks them up.
/// </summary>
public class AppLoadingBlocker : MonoBehaviour
{
    private const string DefaultMessage = "Loading";

    private sealed class Hold
    {
        public string Message;
        public float Deadline;
        public float TimeoutSeconds;
        public int Order;
    }

    private static readonly Dictionary<string, Hold> Holds = new Dictionary<string, Hold>();
    private static readonly List<AppLoadingBlocker> Views = new List<AppLoadingBlocker>();
    private static int holdOrder;

    public static bool IsVisible
    {
        get { return ActiveTokenCount > 0; }
    }

    public static int ActiveTokenCount
    {
        get
        {
            ExpireHolds();
            return Holds.Count;
        }
    }

    public static string CurrentMessage
    {
        get
        {
            ExpireHolds();
            return LatestMessage();
        }
    }

    public static bool IsHeld(string token)
    {
        ExpireHolds();
        return Holds.ContainsKey(NormalizeToken(token));
    }

    public static void Show(string token, string message, float timeoutSeconds)
    {
        ExpireHolds();
        Holds[NormalizeToken(token)] = new Hold
        {
            Message = string.IsNullOrWhiteSpace(message) ? DefaultMessage : message,
            Deadline = timeoutSeconds > 0f ? Time.unscaledTime + timeoutSeconds : float.PositiveInfinity,
            TimeoutSeconds = timeoutSeconds,
            Order = ++holdOrder
        };
        RefreshViews();
    }

    public static void Hide(string token)
    {
        bool expired = ExpireHolds();
        if (Holds.Remove(NormalizeToken(token)) || expired)
        {
            RefreshViews();
        }
    }

    private void Awake()
    {
        Register(this);
        Apply(Holds.Count > 0, LatestMessage());
    }

    private void Update()
    {
        ExpireHolds();
    }

    private void OnDestroy()
    {
        Views.Remove(this);
    }

    private static string NormalizeToken(string token)
    {
        return string.IsNullOrWhiteSpace(token) ? "default" : token.Trim();
    }

    private static bool ExpireHolds()
    {
        if (Holds.Count == 0)
        {
            return false;
        }

        float now = Time.unscaledTime;
        List<string> expired = null;
        foreach (KeyValuePair<string, Hold> pair in Holds)
        {
            if (now >= pair.Value.Deadline)
            {
                if (expired == null)
                {
                    expired = new List<string>();
                }

                expired.Add(pair.Key);
            }
        }

        if (expired == null)
        {
            return false;
        }

        for (int i = 0; i < expired.Count; i++)
        {
            Debug.LogWarning("[AppLoadingBlocker] Loading hold '" + expired[i] + "' timed out after " +
                             Holds[expired[i]].TimeoutSeconds.ToString("0.##") + " s and was released.");
            Holds.Remove(expired[i]);
        }

        RefreshViews();
        return true;
    }

    private static string LatestMessage()
    {
        Hold latest = null;
        foreach (Hold hold in Holds.Values)
        {
            if (latest == null || hold.Order > latest.Order)
            {
                latest = hold;
            }
        }

        return latest != null ? latest.Message : string.Empty;
    }

    private static void Register(AppLoadingBlocker view)
    {
        if (view != null && !Views.Contains(view))
        {
            Views.Add(view);
        }
    }

    private static void RefreshViews()
    {
        Views.RemoveAll(view => view == null);
        if (Views.Count == 0)
        {
            // Overlays placed inactive never ran Awake: find them once they are needed.
            AppLoadingBlocker[] found = FindObjectsOfType<AppLoadingBlocker>(true);
            for (int i = 0; i < found.Length; i++)
            {
                Register(found[i]);
            }
        }

        bool visible = Holds.Count > 0;
        string message = LatestMessage();
        for (int i = 0; i < Views.Count; i++)
        {
            Views[i].Apply(visible, message);
        }
    }

    private void Apply(bool visible, string message)
    {
        if (visible)
        {
            TMP_Text label = GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = message;
            }

            transform.SetAsLastSibling();
        }

        if (gameObject.activeSelf != visible)
        {
            gameObject.SetActive(visible);
        }
    }
}
