/*
 * Keeps one list of inbox items behind a single service object and routes every change through one
 * save-and-notify step. The service becomes Instance through Awake or EnsureInstance, and
 * Initialize loads the JSON cache before anything reads the list. Start then begins a cloud
 * refresh. A refresh replaces every cloud-sourced item with the currently published set, keeps
 * local items, and carries each known id's read and dismissed flags across. Each mutation rewrites
 * the whole cache file and then raises InboxChanged. AttentionCount and GetVisibleItems filter the
 * same list by time window, dismissal and platform at the moment they are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Services.Authentication;
using Unity.Services.CloudSave;
using Unity.Services.CloudSave.Models;
using Unity.Services.Core;
using UnityEngine;

/// <summary>
/// The in-app notification inbox shared by the mobile and desktop apps. It holds
/// the items the app raises itself (firmware updates, device errors) and the
/// announcements published as Cloud Save custom items, keeps them in a local
/// cache under persistentDataPath so the inbox works offline, and counts the
/// unread items that need attention (the bell's dot). InboxChanged is raised
/// whenever the items or their read state change.
/// </summary>
public class QuariraNotificationInboxService : MonoBehaviour
{
    public const string LocalSource = "local";
    public const string CloudSource = "cloud_save_custom";
    public const string CloudCustomId = "notification_inbox";
    private const string ServiceObjectName = "Quarira Notification Inbox Service";
    private const string CacheFileName = "notification_inbox_cache.json";

    /// <summary>
    /// The one store for cached, local and cloud items, kept in insertion order; GetVisibleItems
    /// sorts a copy and leaves this order alone.
    /// </summary>
    private readonly List<QuariraNotificationInboxItem> items = new List<QuariraNotificationInboxItem>();
    /// <summary>
    /// Set while a refresh awaits Unity services, so a second RefreshAsync in that time returns at
    /// once instead of loading twice.
    /// </summary>
    private bool refreshInProgress;

    public static QuariraNotificationInboxService Instance { get; private set; }

    public event Action InboxChanged;

    public IReadOnlyList<QuariraNotificationInboxItem> Items
    {
        get { return items; }
    }

    /// <summary>
    /// Computed on every read against the current clock, so an item whose start time passes begins
    /// counting without InboxChanged being raised.
    /// </summary>
    public int AttentionCount
    {
        get
        {
            int count = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (!items[i].IsRead && IsVisibleNow(items[i]))
                {
                    count++;
                }
            }

            return count;
        }
    }

    /// <summary>
    /// Written by LoadCache at initialization and by each completed RefreshAsync; an overlapping
    /// refresh call leaves it as it was.
    /// </summary>
    public QuariraNotificationInboxRefreshResult LastRefreshResult { get; private set; }

    private static string CachePath
    {
        get { return Path.Combine(Application.persistentDataPath, CacheFileName); }
    }

    /// <summary>
    /// Three cases: the current Instance is returned; a service already in the scene is
    /// initialized, which makes it Instance and loads the cache; otherwise a new object is created,
    /// and AddComponent runs Awake, which initializes it. Only an object this method creates itself
    /// is marked DontDestroyOnLoad.
    /// </summary>
    public static QuariraNotificationInboxService EnsureInstance()
    {
        if (Instance != null)
        {
            return Instance;
        }

        QuariraNotificationInboxService existing = FindObjectOfType<QuariraNotificationInboxService>();
        if (existing != null)
        {
            existing.Initialize();
            return existing;
        }

        GameObject serviceObject = new GameObject(ServiceObjectName);
        DontDestroyOnLoad(serviceObject);
        return serviceObject.AddComponent<QuariraNotificationInboxService>();
    }

    private void Awake()
    {
        // Only the duplicate component is destroyed, not its GameObject, so just one instance
        // keeps items and writes the cache.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Initialize();
    }

    private void Start()
    {
        // The task is discarded; RefreshAsync catches its own failures and records them in
        // LastRefreshResult.
        _ = RefreshAsync();
    }

    private void OnDestroy()
    {
        // Clears the static only for the live instance, so a destroyed duplicate does not unset
        // the real one.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>Items to list on a surface ("mobile_home_top_nav", "desktop_home", ...), newest first.</summary>
    public List<QuariraNotificationInboxItem> GetVisibleItems(string surface)
    {
        List<QuariraNotificationInboxItem> visible = new List<QuariraNotificationInboxItem>();
        for (int i = 0; i < items.Count; i++)
        {
            QuariraNotificationInboxItem item = items[i];
            // A blank or "all" surface matches everywhere; otherwise the item's surface is a
            // case-insensitive prefix of the request, so "mobile" matches "mobile_home_top_nav". A
            // null request becomes empty and then matches only blank or "all" items.
            if (IsVisibleNow(item) &&
                (string.IsNullOrWhiteSpace(item.Surface) ||
                 string.Equals(item.Surface, "all", StringComparison.OrdinalIgnoreCase) ||
                 (surface ?? string.Empty).StartsWith(item.Surface, StringComparison.OrdinalIgnoreCase)))
            {
                visible.Add(item);
            }
        }

        // Descending by CreatedUtcTicks; List.Sort is not stable, so items with equal ticks may
        // come back in either order.
        visible.Sort((a, b) => b.CreatedUtcTicks.CompareTo(a.CreatedUtcTicks));
        return visible;
    }

    public QuariraNotificationInboxItem Find(string id)
    {
        // Case-sensitive ordinal match; returns the first such item, or null.
        return items.Find(item => string.Equals(item.Id, id, StringComparison.Ordinal));
    }

    /// <summary>Adds an item or replaces the one with its id, keeping whether it was read or dismissed.</summary>
    public void AddOrUpdate(QuariraNotificationInboxItem item)
    {
        // Items without an id are ignored, so every stored item can be found again by Find.
        if (item == null || string.IsNullOrWhiteSpace(item.Id))
        {
            return;
        }

        QuariraNotificationInboxItem existing = Find(item.Id);
        if (existing != null)
        {
            // A republished item with a known id does not come back unread, and it takes the old
            // item's place in the list.
            item.IsRead = existing.IsRead;
            item.IsDismissed = existing.IsDismissed;
            items[items.IndexOf(existing)] = item;
        }
        else
        {
            items.Add(item);
        }

        SaveAndNotify();
    }

    public bool Remove(string id)
    {
        QuariraNotificationInboxItem existing = Find(id);
        if (existing == null)
        {
            return false;
        }

        items.Remove(existing);
        SaveAndNotify();
        return true;
    }

    /// <summary>
    /// Nothing is saved or announced when the id is unknown or the item is already read.
    /// </summary>
    public void MarkRead(string id)
    {
        QuariraNotificationInboxItem item = Find(id);
        if (item != null && !item.IsRead)
        {
            item.IsRead = true;
            SaveAndNotify();
        }
    }

    /// <summary>
    /// Sets the flag on the objects passed in, such as a GetVisibleItems result; only objects held
    /// in items reach the cache. The cache is written once, and only if at least one flag changed.
    /// </summary>
    public void MarkAllRead(IEnumerable<QuariraNotificationInboxItem> readItems)
    {
        bool changed = false;
        foreach (QuariraNotificationInboxItem item in readItems)
        {
            if (item != null && !item.IsRead)
            {
                item.IsRead = true;
                changed = true;
            }
        }

        if (changed)
        {
            SaveAndNotify();
        }
    }

    public void Dismiss(string id)
    {
        QuariraNotificationInboxItem item = Find(id);
        if (item != null && !item.IsDismissed)
        {
            item.IsDismissed = true;
            // A dismissed item is also marked read, so code that checks IsRead alone does not
            // count it either.
            item.IsRead = true;
            SaveAndNotify();
        }
    }

    /// <summary>Reads the published items from Cloud Save; on failure the cached items stay.</summary>
    public async Task<QuariraNotificationInboxRefreshResult> RefreshAsync()
    {
        // Returns without touching LastRefreshResult or the list.
        if (refreshInProgress)
        {
            return QuariraNotificationInboxRefreshResult.FromCache(items.Count, "refresh_in_progress");
        }

        refreshInProgress = true;
        try
        {
            // Services are initialized and an anonymous sign-in made only when needed; the flag
            // stays set across both awaits.
            if (UnityServices.State != ServicesInitializationState.Initialized)
            {
                await UnityServices.InitializeAsync();
            }

            if (!AuthenticationService.Instance.IsSignedIn)
            {
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
            }

            // Loads every key stored under the inbox's custom id, each value being one published
            // item.
            Dictionary<string, Item> cloudItems = await CloudSaveService.Instance.Data.Custom.LoadAllAsync(CloudCustomId);
            // Unity's overloaded == reports a destroyed component as null after the await; the
            // list is then left unmerged and finally still clears the flag.
            if (this == null)
            {
                return QuariraNotificationInboxRefreshResult.EmptyNoop("service_destroyed");
            }

            MergeCloudItems(cloudItems);
            LastRefreshResult = QuariraNotificationInboxRefreshResult.FromCloud(cloudItems.Count);
        }
        catch (Exception exception)
        {
            // Any failure in initialization, sign-in, load or merge leaves the current items
            // untouched.
            Debug.LogWarning("[QuariraNotificationInboxService] Cloud inbox unavailable, using the local cache: " + exception.Message);
            LastRefreshResult = items.Count > 0
                ? QuariraNotificationInboxRefreshResult.FromCache(items.Count, exception.Message)
                : QuariraNotificationInboxRefreshResult.EmptyNoop(exception.Message);
        }
        finally
        {
            refreshInProgress = false;
        }

        return LastRefreshResult;
    }

    private void Initialize()
    {
        // A repeat call on the current instance does not reload the cache over items already in
        // memory.
        if (Instance == this)
        {
            return;
        }

        Instance = this;
        LoadCache();
    }

    private void MergeCloudItems(Dictionary<string, Item> cloudItems)
    {
        // Starts from the non-cloud items, so local items survive and cloud items no longer
        // published drop out. Cloud items are appended after them.
        List<QuariraNotificationInboxItem> merged = items.FindAll(item => item.Source != CloudSource);
        foreach (KeyValuePair<string, Item> pair in cloudItems)
        {
            QuariraNotificationInboxItem item;
            try
            {
                // A value that cannot be deserialized is logged and skipped rather than failing
                // the whole merge.
                item = pair.Value.Value.GetAs<QuariraNotificationInboxItem>();
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[QuariraNotificationInboxService] Skipped cloud item " + pair.Key + ": " + exception.Message);
                continue;
            }

            if (item == null)
            {
                continue;
            }

            // The storage key stands in for a missing id, for example key "promo_1" gives Id
            // "promo_1". The source is forced to cloud so the next merge replaces the item.
            item.Id = string.IsNullOrWhiteSpace(item.Id) ? pair.Key : item.Id;
            item.Source = CloudSource;
            // Looks in the old list, which stays intact until Clear below, so read and dismissed
            // flags carry over per id.
            QuariraNotificationInboxItem known = Find(item.Id);
            if (known != null)
            {
                item.IsRead = known.IsRead;
                item.IsDismissed = known.IsDismissed;
            }

            merged.Add(item);
        }

        // The list is swapped in one step and saved and announced once, even when nothing differs.
        items.Clear();
        items.AddRange(merged);
        SaveAndNotify();
    }

    private static bool IsVisibleNow(QuariraNotificationInboxItem item)
    {
        long now = DateTime.UtcNow.Ticks;
        // A tick value of 0 or less means no bound. The start is inclusive and the expiry
        // exclusive: an item expiring at exactly now is hidden.
        return !item.IsDismissed &&
               (item.StartsUtcTicks <= 0L || item.StartsUtcTicks <= now) &&
               (item.ExpiresUtcTicks <= 0L || now < item.ExpiresUtcTicks) &&
               MatchesPlatform(item.Platforms);
    }

    private static bool MatchesPlatform(string[] platforms)
    {
        // No platform list means every platform.
        if (platforms == null || platforms.Length == 0)
        {
            return true;
        }

        string current = CurrentPlatformName();
        for (int i = 0; i < platforms.Length; i++)
        {
            if (string.Equals(platforms[i], current, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(platforms[i], "all", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Any platform not listed, for example the Linux player or WebGL, is reported as "linux".
    /// </summary>
    private static string CurrentPlatformName()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.Android:
                return "android";
            case RuntimePlatform.IPhonePlayer:
                return "ios";
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
                return "windows";
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXEditor:
                return "macos";
            default:
                return "linux";
        }
    }

    private void LoadCache()
    {
        // Clearing first means a missing or unreadable file leaves an empty inbox. Null entries
        // and entries without an id are dropped.
        items.Clear();
        try
        {
            if (File.Exists(CachePath))
            {
                List<QuariraNotificationInboxItem> cached =
                    JsonConvert.DeserializeObject<List<QuariraNotificationInboxItem>>(File.ReadAllText(CachePath));
                if (cached != null)
                {
                    items.AddRange(cached.FindAll(item => item != null && !string.IsNullOrWhiteSpace(item.Id)));
                }
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[QuariraNotificationInboxService] Ignored an unreadable inbox cache: " + exception.Message);
        }

        LastRefreshResult = items.Count > 0
            ? QuariraNotificationInboxRefreshResult.FromCache(items.Count, "loaded_from_cache")
            : QuariraNotificationInboxRefreshResult.EmptyNoop("no_cache");
    }

    private void SaveAndNotify()
    {
        try
        {
            // The whole list is rewritten on each change. A failed write is only logged, and the
            // event still fires so the UI follows memory.
            File.WriteAllText(CachePath, JsonConvert.SerializeObject(items, Formatting.Indented));
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[QuariraNotificationInboxService] Could not write the inbox cache: " + exception.Message);
        }

        InboxChanged?.Invoke();
    }
}
