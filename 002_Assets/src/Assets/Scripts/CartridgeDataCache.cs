/*
 * Keeps a process-wide cache of per-pack channel layouts (names and colors) and per-cartridge
 * state (dates, burst counts), stored as JSON in PlayerPrefs. Records are matched
 * case-insensitively by trimmed pack name or serial. Every public entry point loads the store
 * lazily on first use through EnsureLoaded. Update methods change records in memory and set the
 * dirty flag, and nothing is written to PlayerPrefs until Flush is called. Query methods report
 * whether cached data is complete or fresh, and the TryApply methods copy cached values into a
 * DeviceStatus, growing its channel list when needed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class CartridgeDataCache
{
    /// <summary>
    /// EnsureLoaded reads only this key, so changing it starts every install from an empty cache.
    /// </summary>
    private const string PlayerPrefsKey = "quarira_cartridge_cache_v1";
    private const int CurrentVersion = 1;

    /// <summary>
    /// Root object that JsonUtility serializes in one piece; a field is saved only if JsonUtility
    /// includes it, which public fields are.
    /// </summary>
    [Serializable]
    private class CacheStore
    {
        public int version = CurrentVersion;
        public List<PackLayoutRecord> packLayouts = new();
        public List<CartridgeStateRecord> cartridges = new();
    }

    /// <summary>
    /// One record per pack name. The list index is the channel index, and padding entries (empty
    /// string, default transparent color) mark channels not yet reported.
    /// </summary>
    [Serializable]
    public class PackLayoutRecord
    {
        public string scentPackName;
        public long lastUpdatedUnixSeconds;
        public List<string> channelNames = new();
        public List<Color> channelColors = new();
    }

    /// <summary>
    /// One record per serial. burstCounts is indexed by channel with -1 meaning unknown, and
    /// lastDynamicSyncUnixSeconds is set only by UpdateBurstCount.
    /// </summary>
    [Serializable]
    public class CartridgeStateRecord
    {
        public string cartridgeSerial;
        public string scentPackName;
        public string cartridgeFillDate;
        public string cartridgeFirstUseDate;
        public long lastDynamicSyncUnixSeconds;
        public long lastUpdatedUnixSeconds;
        public List<int> burstCounts = new();
    }

    /// <summary>
    /// Stays null until EnsureLoaded runs; loaded is set before parsing, so a failed load is not
    /// retried, and dirty is cleared only by Flush.
    /// </summary>
    private static CacheStore store;
    private static bool loaded;
    private static bool dirty;

    /// <summary>
    /// True only when a layout exists and its first requiredChannels names are all non-blank.
    /// </summary>
    public static bool HasCompletePackLayout(string scentPackName, int requiredChannels)
    {
        if (!TryGetPackLayout(scentPackName, out PackLayoutRecord layout))
        {
            return false;
        }

        return HasCompleteChannelNames(layout, requiredChannels);
    }

    public static bool HasCachedDateData(string cartridgeSerial)
    {
        if (!TryGetCartridgeState(cartridgeSerial, out CartridgeStateRecord record))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(record.cartridgeFirstUseDate) &&
               !string.IsNullOrWhiteSpace(record.cartridgeFillDate);
    }

    /// <summary>
    /// A freshnessSeconds of zero or less turns off the age check and leaves only the coverage
    /// check. For example, with a sync at 1000, now at 1031 and freshness 30.2: the limit is
    /// ceil(30.2) = 31, and age 31 is not greater than 31, so the counts are fresh.
    /// </summary>
    public static bool HasFreshBurstCounts(
        string cartridgeSerial,
        float freshnessSeconds,
        int requiredChannels)
    {
        if (!TryGetCartridgeState(cartridgeSerial, out CartridgeStateRecord record))
        {
            return false;
        }

        // A zero here means no burst count has ever been recorded through UpdateBurstCount.
        if (record.lastDynamicSyncUnixSeconds <= 0)
        {
            return false;
        }

        if (freshnessSeconds > 0f)
        {
            long ageSeconds = GetNowUnixSeconds() - record.lastDynamicSyncUnixSeconds;
            if (ageSeconds > Mathf.CeilToInt(freshnessSeconds))
            {
                return false;
            }
        }

        return HasBurstCoverage(record, requiredChannels);
    }

    /// <summary>
    /// Copies non-blank names and colors with alpha &gt; 0 into status. Transparent entries are
    /// padding from UpdatePackLayoutColor, so they are skipped. Returns true if at least one value
    /// was applied.
    /// </summary>
    public static bool TryApplyCachedPackLayout(DeviceStatus status)
    {
        if (status == null)
        {
            return false;
        }

        if (!TryGetPackLayout(status.scentPackName, out PackLayoutRecord layout))
        {
            return false;
        }

        // Covers the longer list, so 3 names and 5 colors give 5 channels, and channels 3–4 get
        // colors only.
        int count = Mathf.Max(
            layout.channelNames?.Count ?? 0,
            layout.channelColors?.Count ?? 0);
        if (count <= 0)
        {
            return false;
        }

        bool appliedAny = false;
        EnsureChannelCapacity(status, count);

        for (int i = 0; i < count; i++)
        {
            if (layout.channelNames != null && i < layout.channelNames.Count)
            {
                string scentName = Normalize(layout.channelNames[i]);
                if (!string.IsNullOrWhiteSpace(scentName))
                {
                    // The element is read, changed and written back, so the list is updated even
                    // if TubeData is a value type.
                    TubeData channel = status.channelData[i];
                    channel.name = scentName;
                    channel.tube = i;
                    status.channelData[i] = channel;

                    // tubeData is not grown here; only indices it already has are mirrored.
                    if (status.tubeData != null && i < status.tubeData.Length)
                    {
                        status.tubeData[i].name = scentName;
                        status.tubeData[i].tube = i;
                    }

                    appliedAny = true;
                }
            }

            if (layout.channelColors != null && i < layout.channelColors.Count)
            {
                Color color = layout.channelColors[i];
                if (color.a > 0f)
                {
                    status.SetChannelColor(i, color);
                    appliedAny = true;
                }
            }
        }

        return appliedAny;
    }

    /// <summary>
    /// The pack name is filled only when status has none, while non-blank cached dates overwrite
    /// status values. Burst counts are copied only when asked for, and entries of -1 are skipped.
    /// </summary>
    public static bool TryApplyCachedCartridgeState(DeviceStatus status, bool includeBurstCounts)
    {
        if (status == null ||
            !TryGetCartridgeState(status.cartridgeSerial, out CartridgeStateRecord record))
        {
            return false;
        }

        bool appliedAny = false;

        if (string.IsNullOrWhiteSpace(status.scentPackName) &&
            !string.IsNullOrWhiteSpace(record.scentPackName))
        {
            status.scentPackName = record.scentPackName.Trim();
            appliedAny = true;
        }

        if (!string.IsNullOrWhiteSpace(record.cartridgeFillDate))
        {
            status.cartridgeFillDate = record.cartridgeFillDate.Trim();
            appliedAny = true;
        }

        if (!string.IsNullOrWhiteSpace(record.cartridgeFirstUseDate))
        {
            status.cartridgeFirstUseDate = record.cartridgeFirstUseDate.Trim();
            appliedAny = true;
        }

        if (!includeBurstCounts || record.burstCounts == null || record.burstCounts.Count <= 0)
        {
            return appliedAny;
        }

        // The list is grown first so that status.channelData[i] is valid for every cached index.
        EnsureChannelCapacity(status, record.burstCounts.Count);

        for (int i = 0; i < record.burstCounts.Count; i++)
        {
            int burstCount = record.burstCounts[i];
            if (burstCount < 0)
            {
                continue;
            }

            TubeData channel = status.channelData[i];
            channel.burstCount = burstCount;
            channel.tube = i;
            status.channelData[i] = channel;

            if (status.tubeData != null && i < status.tubeData.Length)
            {
                status.tubeData[i].burstCount = burstCount;
                status.tubeData[i].tube = i;
            }

            appliedAny = true;
        }

        return appliedAny;
    }

    /// <summary>
    /// A blank serial is ignored. A blank pack name keeps the stored name, but the record is still
    /// created if missing and its timestamp is updated.
    /// </summary>
    public static void UpdateCartridgeIdentity(string cartridgeSerial, string scentPackName)
    {
        string serial = Normalize(cartridgeSerial);
        string packName = Normalize(scentPackName);
        if (string.IsNullOrWhiteSpace(serial))
        {
            return;
        }

        EnsureLoaded();
        CartridgeStateRecord record = GetOrCreateCartridgeState(serial);
        if (!string.IsNullOrWhiteSpace(packName))
        {
            record.scentPackName = packName;
        }

        record.lastUpdatedUnixSeconds = GetNowUnixSeconds();
        dirty = true;
    }

    /// <summary>
    /// Blank arguments leave the stored values alone, so partial updates merge into the record.
    /// </summary>
    public static void UpdateCartridgeDates(
        string cartridgeSerial,
        string scentPackName,
        string cartridgeFillDate,
        string cartridgeFirstUseDate)
    {
        string serial = Normalize(cartridgeSerial);
        if (string.IsNullOrWhiteSpace(serial))
        {
            return;
        }

        EnsureLoaded();
        CartridgeStateRecord record = GetOrCreateCartridgeState(serial);

        string packName = Normalize(scentPackName);
        if (!string.IsNullOrWhiteSpace(packName))
        {
            record.scentPackName = packName;
        }

        if (!string.IsNullOrWhiteSpace(cartridgeFillDate))
        {
            record.cartridgeFillDate = cartridgeFillDate.Trim();
        }

        if (!string.IsNullOrWhiteSpace(cartridgeFirstUseDate))
        {
            record.cartridgeFirstUseDate = cartridgeFirstUseDate.Trim();
        }

        record.lastUpdatedUnixSeconds = GetNowUnixSeconds();
        dirty = true;
    }

    /// <summary>
    /// Stamps both the dynamic-sync time and the update time with the same value, and this sync
    /// time is what HasFreshBurstCounts measures age against.
    /// </summary>
    public static void UpdateBurstCount(
        string cartridgeSerial,
        string scentPackName,
        int channelIndex,
        int burstCount)
    {
        string serial = Normalize(cartridgeSerial);
        if (string.IsNullOrWhiteSpace(serial) || channelIndex < 0)
        {
            return;
        }

        EnsureLoaded();
        CartridgeStateRecord record = GetOrCreateCartridgeState(serial);

        string packName = Normalize(scentPackName);
        if (!string.IsNullOrWhiteSpace(packName))
        {
            record.scentPackName = packName;
        }

        // Channels below channelIndex are padded with -1 so they stay unknown. For example, an
        // empty list with channelIndex 2 and count 7 becomes [-1, -1, 7].
        EnsureIntCapacity(record.burstCounts, channelIndex + 1, -1);
        record.burstCounts[channelIndex] = burstCount;
        record.lastDynamicSyncUnixSeconds = GetNowUnixSeconds();
        record.lastUpdatedUnixSeconds = record.lastDynamicSyncUnixSeconds;
        dirty = true;
    }

    /// <summary>
    /// Blank names are rejected, so a cached name is never cleared. Gaps below channelIndex are
    /// padded with empty strings, which HasCompleteChannelNames treats as incomplete.
    /// </summary>
    public static void UpdatePackLayoutName(string scentPackName, int channelIndex, string scentName)
    {
        string packName = Normalize(scentPackName);
        string channelScentName = Normalize(scentName);
        if (string.IsNullOrWhiteSpace(packName) || channelIndex < 0 || string.IsNullOrWhiteSpace(channelScentName))
        {
            return;
        }

        EnsureLoaded();
        PackLayoutRecord layout = GetOrCreatePackLayout(packName);
        EnsureStringCapacity(layout.channelNames, channelIndex + 1);
        layout.channelNames[channelIndex] = channelScentName;
        layout.lastUpdatedUnixSeconds = GetNowUnixSeconds();
        dirty = true;
    }

    /// <summary>
    /// Colors with alpha ≤ 0 are rejected, in line with TryApplyCachedPackLayout, which treats
    /// transparent entries as unset.
    /// </summary>
    public static void UpdatePackLayoutColor(string scentPackName, int channelIndex, Color color)
    {
        string packName = Normalize(scentPackName);
        if (string.IsNullOrWhiteSpace(packName) || channelIndex < 0 || color.a <= 0f)
        {
            return;
        }

        EnsureLoaded();
        PackLayoutRecord layout = GetOrCreatePackLayout(packName);
        EnsureColorCapacity(layout.channelColors, channelIndex + 1);
        layout.channelColors[channelIndex] = color;
        layout.lastUpdatedUnixSeconds = GetNowUnixSeconds();
        dirty = true;
    }

    /// <summary>
    /// Loads first so that store is never null, then serializes the whole store and calls
    /// PlayerPrefs.Save. When nothing changed, no write happens.
    /// </summary>
    public static void Flush()
    {
        EnsureLoaded();
        if (!dirty)
        {
            return;
        }

        string json = JsonUtility.ToJson(store);
        PlayerPrefs.SetString(PlayerPrefsKey, json);
        PlayerPrefs.Save();
        dirty = false;
    }

    /// <summary>
    /// Linear scan that skips null entries; when names collide after trimming and case folding, the
    /// first match wins.
    /// </summary>
    private static bool TryGetPackLayout(string scentPackName, out PackLayoutRecord layout)
    {
        string normalizedPackName = Normalize(scentPackName);
        EnsureLoaded();

        for (int i = 0; i < store.packLayouts.Count; i++)
        {
            PackLayoutRecord candidate = store.packLayouts[i];
            if (candidate == null)
            {
                continue;
            }

            if (string.Equals(Normalize(candidate.scentPackName), normalizedPackName, StringComparison.OrdinalIgnoreCase))
            {
                layout = candidate;
                return true;
            }
        }

        layout = null;
        return false;
    }

    private static bool TryGetCartridgeState(
        string cartridgeSerial,
        out CartridgeStateRecord record)
    {
        string normalizedSerial = Normalize(cartridgeSerial);
        EnsureLoaded();

        for (int i = 0; i < store.cartridges.Count; i++)
        {
            CartridgeStateRecord candidate = store.cartridges[i];
            if (candidate == null)
            {
                continue;
            }

            if (string.Equals(
                    Normalize(candidate.cartridgeSerial),
                    normalizedSerial,
                    StringComparison.OrdinalIgnoreCase))
            {
                record = candidate;
                return true;
            }
        }

        record = null;
        return false;
    }

    /// <summary>
    /// Callers pass an already normalized serial. A new record marks the cache dirty even if none
    /// of its fields are set later.
    /// </summary>
    private static CartridgeStateRecord GetOrCreateCartridgeState(string cartridgeSerial)
    {
        if (TryGetCartridgeState(cartridgeSerial, out CartridgeStateRecord record))
        {
            return record;
        }

        record = new CartridgeStateRecord
        {
            cartridgeSerial = cartridgeSerial
        };
        store.cartridges.Add(record);
        dirty = true;
        return record;
    }

    private static PackLayoutRecord GetOrCreatePackLayout(string scentPackName)
    {
        if (TryGetPackLayout(scentPackName, out PackLayoutRecord layout))
        {
            return layout;
        }

        layout = new PackLayoutRecord
        {
            scentPackName = scentPackName
        };
        store.packLayouts.Add(layout);
        dirty = true;
        return layout;
    }

    /// <summary>
    /// Missing or blank saved data gives an empty store. Parse exceptions are logged and replaced
    /// with an empty store, and null lists from the JSON are repaired so that the lookup loops can
    /// assume they are non-null.
    /// </summary>
    private static void EnsureLoaded()
    {
        if (loaded)
        {
            return;
        }

        loaded = true;
        string raw = PlayerPrefs.GetString(PlayerPrefsKey, string.Empty);
        if (string.IsNullOrWhiteSpace(raw))
        {
            store = new CacheStore();
            return;
        }

        try
        {
            store = JsonUtility.FromJson<CacheStore>(raw);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CartridgeDataCache] Failed to load cartridge cache. Starting fresh. {ex.Message}");
            store = new CacheStore();
        }

        // Guards against FromJson returning null rather than throwing.
        if (store == null)
        {
            store = new CacheStore();
        }

        store.packLayouts ??= new List<PackLayoutRecord>();
        store.cartridges ??= new List<CartridgeStateRecord>();
    }

    /// <summary>
    /// Appends new TubeData entries until count is reached, and never shrinks the list.
    /// </summary>
    private static void EnsureChannelCapacity(DeviceStatus status, int count)
    {
        status.channelData ??= new List<TubeData>();
        while (status.channelData.Count < count)
        {
            status.channelData.Add(new TubeData());
        }
    }

    private static void EnsureStringCapacity(List<string> values, int count)
    {
        if (values == null)
        {
            return;
        }

        while (values.Count < count)
        {
            values.Add(string.Empty);
        }
    }

    private static void EnsureColorCapacity(List<Color> values, int count)
    {
        if (values == null)
        {
            return;
        }

        while (values.Count < count)
        {
            values.Add(default);
        }
    }

    private static void EnsureIntCapacity(List<int> values, int count, int defaultValue)
    {
        if (values == null)
        {
            return;
        }

        while (values.Count < count)
        {
            values.Add(defaultValue);
        }
    }

    /// <summary>
    /// Requires the first requiredChannels counts to be non-negative and ignores any extra entries;
    /// a requiredChannels of 0 passes whenever the list exists.
    /// </summary>
    private static bool HasBurstCoverage(CartridgeStateRecord record, int requiredChannels)
    {
        if (record == null || record.burstCounts == null || record.burstCounts.Count < requiredChannels)
        {
            return false;
        }

        for (int i = 0; i < requiredChannels; i++)
        {
            if (record.burstCounts[i] < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same rule as HasBurstCoverage, with blank names in place of -1 counts.
    /// </summary>
    private static bool HasCompleteChannelNames(PackLayoutRecord layout, int requiredChannels)
    {
        if (layout == null || layout.channelNames == null || layout.channelNames.Count < requiredChannels)
        {
            return false;
        }

        for (int i = 0; i < requiredChannels; i++)
        {
            if (string.IsNullOrWhiteSpace(layout.channelNames[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Turns null or whitespace into an empty string and trims everything else; it is applied to
    /// both sides of each lookup, so " A1 " matches "a1".
    /// </summary>
    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// UTC time in whole seconds, the unit used by every timestamp field in the records.
    /// </summary>
    private static long GetNowUnixSeconds()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }
}
