/*
 * Runs firmware updates and CSV uploads for the connected device from a Unity component. For
 * over-the-air updates, GetLatestFirmwareRelease gets the latest GitHub release metadata through a
 * six-hour JSON cache on disk and conditional requests. DownloadLatestFirmwareBytes then compares
 * versions against DeviceStatus, downloads the .bin asset and checks its size and SHA-256 digest
 * before DoFirmwareDFU passes the bytes to MCUBootDFU.Instance.PerformDFU. A local .bin picked in
 * the file browser goes through DoLocalFirmwareDFU instead. Both flashing paths set
 * ConnectionManager's OTA flag for their duration and end in DoneUpdating, while CSV sends are
 * paced by bcanUploadCSV.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using SELDEREX;
using SELDEREX.API;
using UnityEngine.UI;
using TMPro;
using SimpleFileBrowser;
using UnityEngine.Networking;
using UnityEngine.Events;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using PeterO.Cbor;

public class IONUploadManager : Singleton<IONUploadManager>
{
    /// <summary>
    /// Saved to and loaded from the cache file with JsonUtility; the two NonSerialized fields
    /// describe only the current fetch, so they never persist and are reset whenever the cache is
    /// loaded.
    /// </summary>
    [System.Serializable]
    public class FirmwareReleaseMetadata
    {
        public string version;
        public string title;
        public string body;
        public string publishedAt;
        public string htmlUrl;
        public string assetName;
        public string assetDownloadUrl;
        /// <summary>
        /// A value of 0 means the size is unknown, and VerifyFirmwareAsset then skips the length
        /// check.
        /// </summary>
        public int assetSizeBytes;
        /// <summary>
        /// Checked only when it starts with "sha256:"; any other value skips the digest check.
        /// </summary>
        public string assetDigest;
        /// <summary>
        /// Together with lastModified, stored so the next fetch can send If-None-Match and
        /// If-Modified-Since.
        /// </summary>
        public string etag;
        public string lastModified;
        /// <summary>
        /// UTC ticks of the last successful fetch or 304 revalidation; a value of 0 or less makes
        /// the cache count as stale.
        /// </summary>
        public long fetchedUtcTicks;
        [System.NonSerialized] public bool usedCachedResponse;
        [System.NonSerialized] public string cacheWarning;

        /// <summary>
        /// Cache entries without a download URL are neither loaded nor saved.
        /// </summary>
        public bool HasFirmwareAsset => !string.IsNullOrWhiteSpace(assetDownloadUrl);
    }

    private const string LatestFirmwareReleaseApi = "https://api.github.com/repos/PriviLia/IONX-Firmware/releases/latest";
    private const string FirmwareReleaseCacheFileName = "quarira_latest_firmware_release_cache.json";
    private const string FirmwareReleaseUserAgent = "QuariraScentStudio";
    private const int HttpStatusNotModified = 304;
    /// <summary>
    /// If metadata was fetched 5 hours ago, it is used with no request; at 7 hours it is
    /// revalidated with the server.
    /// </summary>
    private static readonly System.TimeSpan FirmwareReleaseCacheTtl = System.TimeSpan.FromHours(6);

    [Header("Cache/Firmware Storage")]
    // Firmware DFU upload logic begins here.
    string CacheDir = ("/Users/devuser/wkspaces/ION2_App/CacheDir/"); // Directory for storing firmware files
    private const string UPDATE_FILE = "update.bin"; // Default firmware file name
    private string FirmwareBinPath; // Path to firmware binary file
    private string binFileType; // File type of the binary (e.g., "bin")
    private byte[] firmwareBinFromURL; // Firmware binary data downloaded from URL

    /// <summary>
    /// Starts true, is cleared after each CSV send in CSVMultiUpload, and is set again only by the
    /// OnCSVCanUpload listener.
    /// </summary>
    public bool bcanUploadCSV = true;

    [Header("Upload/OTA UI")]
    public Slider ProgressBar; // UI progress bar for showing OTA progress
    public GameObject OTAProgressScreen;
    public TextMeshProUGUI TMPProgressText; // TXT showing OTA progress

    [Header("Debug")]
    [SerializeField] private bool logVersionComparison;

    // Start is called before the first frame update.
    void Start()
    {
        // Set up even triggers.
        SELDEREXMessage.OnCSVCanUpload.AddListener(() =>
        {
            bcanUploadCSV = true;
        });

        SELDEREXMessage.OnDoneUpdating.AddListener(() =>
		 {
             // The listener uses the default argument, so no "already up to date" message is
             // shown.
             StartCoroutine(DoneUpdating()); // Handles done updating.
		 });
	}

    private void OnFirmwarePathPicked(string path)
    {
        //Triggered when attachment picking is done succesfuly. E.g: image was loaded from gallery on Android or path of the image was chosen.
        
        if (path == null)
        {
            //Operation is Cancelled
            Debug.Log("Firmware file picking operation cancelled");
        }
        else
        { 
            Debug.Log("Picked firmware file: " + path);
            // The single path is wrapped in an array to reuse OnSuccessImport, which still prefers
            // FileBrowser.Result when that is non-null.
            string[] firmwarePaths = new string[]{path};
            OnSuccessImport(firmwarePaths);
        }
    }

    public void CSVUpload()
    {
        // Sends one fixed file from the C: drive as SET_CSV without checking or clearing
        // bcanUploadCSV.
        byte[] CSVBytes = FileBrowserHelpers.ReadBytesFromFile("C:\\MyNewScent.csv");
        ConnectionManager.instance.SendData(MessageTypes.SET_CSV, -1, CSVBytes);
        Debug.Log(Encoding.ASCII.GetString(CSVBytes));
    }



    public void CSVMultiUploadStart()
    {
        // Starts the batch only while the device-ready flag is set.
        if (bcanUploadCSV == true)
        {
            StartCoroutine(CSVMultiUpload());
        }
    }

    public IEnumerator CSVMultiUpload()
    {
        // Sends up to three numbered files, MyNewScent0.csv to MyNewScent2.csv, one per readiness
        // signal.
        for (int i = 0; i < 3; i++)
        {

            // Checks the flag once per frame until the device signals it can take the next CSV.
            while (bcanUploadCSV == false)
            {
                // Do not slam this section too hard and make it fast or you will Quickly fill buffers on the firmware
                // slowing the main application transfer.
                yield return null;
            }
                
            byte[] CSVBytes = FileBrowserHelpers.ReadBytesFromFile("C:\\MyNewScent" + i + ".csv");
            // An empty file is skipped and leaves the flag set, so the next file is sent without
            // waiting.
            if (CSVBytes.Length != 0)
            {
                ConnectionManager.instance.SendData(MessageTypes.SET_CSV, -1, CSVBytes);
                Debug.Log(Encoding.ASCII.GetString(CSVBytes));
                // Clearing the flag makes the next loop pass wait for OnCSVCanUpload.
                bcanUploadCSV = false;
            }
        }
    }


    // Event triggered when "Upload FW Updates" button is clicked
    public void OnOTAUpdateBtnClicked()
    {
        Debug.Log("Opening file dialog for .bin import...");

        string[] filters = { ".bin" };
        FileBrowser.SetFilters(true, filters);
        // Lets the user pick a single file, not a folder, limited to the .bin filter.
        FileBrowser.ShowLoadDialog(OnSuccessImport, OnCancelImport, FileBrowser.PickMode.Files, false, null, null, "Load", "Select");
    }

    // Handles success / failure responses.
    private void OnSuccessImport(string[] results)
    {
        // When FileBrowser.Result is null, as on the OnFirmwarePathPicked route, the first entry
        // of results is used.
        string selectedFile = FileBrowser.Result == null ? results[0] : FileBrowser.Result[0];

        if (selectedFile == null)
        {
            Debug.LogWarning("No valid path found for selected firmware!");
            return;
        }

        FirmwareBinPath = selectedFile;
        Debug.Log($"Firmware path set to: {FirmwareBinPath}");
        StartCoroutine(DoLocalFirmwareDFU(FirmwareBinPath)); // Start DFU process
    }

    // Flashes a firmware file picked by the user.
    private IEnumerator DoLocalFirmwareDFU(string path)
    {
        if (OTAProgressScreen != null)
        {
            OTAProgressScreen.SetActive(true);
        }
        // The OTA flag is raised before the file is read and stays set until PerformDFU has
        // finished.
        ConnectionManager.instance.SetIsDoingOTA(true);

        byte[] localFirmwareBytes = FileBrowserHelpers.ReadBytesFromFile(path);
        // Waiting on the nested coroutine holds the rest of this method until flashing has ended.
        yield return StartCoroutine(MCUBootDFU.Instance.PerformDFU(localFirmwareBytes));

        // With the default argument DoneUpdating never yields, so the screen hides before the next
        // line clears the OTA flag.
        StartCoroutine(DoneUpdating());
        ConnectionManager.instance.SetIsDoingOTA(false);
    }

    // event when import was cancelled 
    private void OnCancelImport()
    {
        Debug.Log("User canceled the firmware file selection");
    }



    //--------------------
    // Firmware DFU Over-the-Air.

    private IEnumerator DoFirmwareDFU(bool forceRefreshRelease = false, bool ignoreDeviceVersionCheck = false, bool allowCachedReleaseFallback = true)
    {
        if (OTAProgressScreen != null)
        {
            OTAProgressScreen.SetActive(true);
        }
        // The three arguments are passed straight to the download step: skip the cache freshness
        // shortcut, skip the version comparison, and allow stale cached metadata when the network
        // fails.
        ConnectionManager.instance.SetIsDoingOTA(true);

        // Cleared so that bytes from an earlier run can't be flashed if this download fails.
        firmwareBinFromURL = null;
        bool alreadyUpToDate = false;
        string downloadError = null;

        // The lambdas write into these locals, and each run of the download coroutine ends by
        // calling exactly one of the bytes, error or up-to-date callbacks.
        yield return StartCoroutine(DownloadLatestFirmwareBytes(
            bytes => firmwareBinFromURL = bytes,
            progress => UpdateDownloadProgress(progress),
            error => downloadError = error,
            isUpToDate => alreadyUpToDate = isUpToDate,
            forceRefreshRelease,
            ignoreDeviceVersionCheck,
            allowCachedReleaseFallback));

        bool bFirmwareAlreadyUpToDate = false;

        // Start DFU if firmware is available
        if (firmwareBinFromURL != null)
        {
            yield return StartCoroutine(MCUBootDFU.Instance.PerformDFU(firmwareBinFromURL));
        }
        else
        {
            if (!string.IsNullOrEmpty(downloadError))
            {
                Debug.LogError("Firmware download failed: " + downloadError);
            }
            // A failed download hides the screen without a message, and only the up-to-date
            // outcome shows text.
            bFirmwareAlreadyUpToDate = alreadyUpToDate;
            yield return null;
        }

        // Completed DFU.
        StartCoroutine(DoneUpdating(bFirmwareAlreadyUpToDate));

        // In the up-to-date case DoneUpdating is still waiting its 3 seconds, so the OTA flag is
        // cleared before the screen hides.
        ConnectionManager.instance.SetIsDoingOTA(false);
    }

    public IEnumerator DoneUpdating(bool bIsAlreadyUpToDate = false)
    {
        if (bIsAlreadyUpToDate)
        {
            TMPProgressText.text = "Firmware is already up to date";

            // Leaves the message visible for 3 seconds before the screen is hidden.
            yield return new WaitForSeconds(3f);
        }

        if (OTAProgressScreen != null)
        {
            OTAProgressScreen.SetActive(false);
        }

        if (ProgressBar != null)
        {
            // Resets the bar so the next download starts from 0.
            ProgressBar.value = 0;
        }

        Debug.Log("Firmware Update Completed or OTA ended.");
    }


    // Firmware debug
    public void DebugFirmwareUpload()
    {
        // Keeps the screen awake during the download and flash.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        StartCoroutine(DoFirmwareDFU());
    }

    public void DebugLatestGitHubFirmwareUpload()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        Debug.Log("[IONUploadManager] Starting forced latest GitHub firmware DFU test.");
        // Forces a fresh metadata fetch, flashes whatever the latest release holds regardless of
        // the device version, and turns any fetch failure into an error instead of using stale
        // metadata.
        StartCoroutine(DoFirmwareDFU(forceRefreshRelease: true, ignoreDeviceVersionCheck: true, allowCachedReleaseFallback: false));
    }

    public IEnumerator DownloadFirmware()
    {
        // Downloads into firmwareBinFromURL with the default checks but does not flash; the
        // outcome is only logged.
        firmwareBinFromURL = null;
        string downloadError = null;
        bool alreadyUpToDate = false;

        yield return StartCoroutine(DownloadLatestFirmwareBytes(
            bytes => firmwareBinFromURL = bytes,
            progress => UpdateDownloadProgress(progress),
            error => downloadError = error,
            isUpToDate => alreadyUpToDate = isUpToDate,
            forceRefresh: false,
            ignoreDeviceVersionCheck: false,
            allowCachedReleaseFallback: true));

        if (!string.IsNullOrEmpty(downloadError))
        {
            Debug.LogError("Firmware download failed: " + downloadError);
        }

        if (alreadyUpToDate)
        {
            Debug.Log("Firmware version already up to date.");
        }
    }

    /// <summary>
    /// Steps run in order: get metadata, require a .bin asset, optionally compare versions,
    /// download while reporting progress each frame, verify the bytes, then call onSuccess. Each
    /// exit calls exactly one of onSuccess, onError or onAlreadyUpToDate.
    /// </summary>
    public IEnumerator DownloadLatestFirmwareBytes(System.Action<byte[]> onSuccess, System.Action<float> onProgress, System.Action<string> onError, System.Action<bool> onAlreadyUpToDate, bool forceRefresh = false, bool ignoreDeviceVersionCheck = false, bool allowCachedReleaseFallback = true)
    {
        FirmwareReleaseMetadata releaseInfo = null;
        string releaseError = null;
        yield return StartCoroutine(GetLatestFirmwareRelease(
            metadata => releaseInfo = metadata,
            error => releaseError = error,
            forceRefresh,
            allowCachedReleaseFallback));

        if (releaseInfo == null)
        {
            onError?.Invoke(string.IsNullOrEmpty(releaseError) ? "No firmware release metadata found." : releaseError);
            yield break;
        }

        if (!releaseInfo.HasFirmwareAsset)
        {
            onError?.Invoke("No .bin firmware asset found in latest release.");
            yield break;
        }

        // A non-empty cacheWarning means the request failed and the stale cached metadata is in
        // use.
        if (!string.IsNullOrEmpty(releaseInfo.cacheWarning))
        {
            Debug.LogWarning($"[IONUploadManager] {releaseInfo.cacheWarning}");
        }
        else if (releaseInfo.usedCachedResponse)
        {
            // This message also appears when fresh cached metadata was used within the TTL without
            // any request.
            Debug.Log("[IONUploadManager] Using cached firmware release metadata confirmed by GitHub cache validators.");
        }

        string firmwareURL = releaseInfo.assetDownloadUrl;
        int[] deviceVersionParts = null;
        string deviceVersionSource = string.Empty;

        // If the device version is missing or has no digits, no comparison happens and the
        // download goes ahead.
        if (DeviceStatus.instance != null && !string.IsNullOrEmpty(DeviceStatus.instance.firmwareVersion))
        {
            deviceVersionSource = DeviceStatus.instance.firmwareVersion;
            deviceVersionParts = ExtractVersionParts(deviceVersionSource);
        }

        if (!ignoreDeviceVersionCheck && deviceVersionParts != null && deviceVersionParts.Length > 0)
        {
            // The release version is read from the asset file name when one is present, not from
            // the tag.
            int[] releaseVersionParts = ExtractVersionParts(GetReleaseVersionSource(releaseInfo));
            if (logVersionComparison)
            {
                Debug.Log(
                    "[IONUploadManager] Firmware version compare\n" +
                    $"Device raw: '{deviceVersionSource}' -> [{FormatVersionParts(deviceVersionParts)}]\n" +
                    $"Release version: '{releaseInfo.version}'\n" +
                    $"Asset name: '{releaseInfo.assetName}'\n" +
                    $"Asset url: '{firmwareURL}' -> [{FormatVersionParts(releaseVersionParts)}]");
            }

            // Device "1.4.2" gives [1,4,2] and asset "fw_1.5.0.bin" gives [1,5,0]; 5 > 4, so the
            // release is newer and is downloaded.
            bool releaseNewer = releaseVersionParts.Length > 0 && CompareVersions(releaseVersionParts, deviceVersionParts) > 0;
            // An equal or older release stops here, but a release version with no digits falls
            // through and is downloaded anyway.
            if (releaseVersionParts.Length > 0 && !releaseNewer)
            {
                if (logVersionComparison)
                {
                    Debug.Log("[IONUploadManager] Firmware is same or newer on device. Skipping download.");
                }
                onAlreadyUpToDate?.Invoke(true);
                yield break;
            }
        }
        else if (ignoreDeviceVersionCheck)
        {
            Debug.Log("[IONUploadManager] Firmware version check skipped for forced DFU test.");
        }
        else if (logVersionComparison)
        {
            Debug.Log($"[IONUploadManager] Device firmware version missing or unparseable. Raw: '{deviceVersionSource}'");
        }

        Debug.Log("Downloading latest firmware from: " + firmwareURL);
        using (UnityWebRequest firmwareRequest = UnityWebRequest.Get(firmwareURL))
        {
            var operation = firmwareRequest.SendWebRequest();
            // Polls once per frame so the progress bar follows downloadProgress, which runs from 0
            // to 1.
            while (!operation.isDone)
            {
                onProgress?.Invoke(firmwareRequest.downloadProgress);
                yield return null;
            }

            if (firmwareRequest.result == UnityWebRequest.Result.Success)
            {
                byte[] firmwareBytes = firmwareRequest.downloadHandler.data;
                // Bytes that fail the size or digest check are never passed to onSuccess.
                string verificationError = VerifyFirmwareAsset(firmwareBytes, releaseInfo);
                if (verificationError != null)
                {
                    onError?.Invoke(verificationError);
                    yield break;
                }

                // Reports 1 explicitly because the polling loop exits before it can report
                // completion.
                onProgress?.Invoke(1f);
                onSuccess?.Invoke(firmwareBytes);
            }
            else
            {
                onError?.Invoke("Firmware download failed: " + firmwareRequest.error);
            }
        }
    }

    /// <summary>
    /// Same metadata and version source as the download path, but with no download. Here an
    /// unparseable release version is an error, a missing device version counts as an update, and
    /// onReleaseInfo fires before the asset check.
    /// </summary>
    public IEnumerator CheckLatestFirmwareUpdate(System.Action<bool> hasUpdate, System.Action<string> onError, System.Action<FirmwareReleaseMetadata> onReleaseInfo = null, bool forceRefresh = false)
    {
        FirmwareReleaseMetadata releaseInfo = null;
        string releaseError = null;
        yield return StartCoroutine(GetLatestFirmwareRelease(
            metadata => releaseInfo = metadata,
            error => releaseError = error,
            forceRefresh,
            allowCachedFallback: true));

        if (releaseInfo == null)
        {
            onError?.Invoke(string.IsNullOrEmpty(releaseError) ? "No firmware release metadata found." : releaseError);
            yield break;
        }

        // Callers get the release details even when the release has no .bin asset and the check
        // then fails.
        onReleaseInfo?.Invoke(releaseInfo);

        if (!releaseInfo.HasFirmwareAsset)
        {
            onError?.Invoke("No .bin firmware asset found in release.");
            yield break;
        }

        int[] deviceVersionParts = null;
        string deviceVersionSource = string.Empty;
        if (DeviceStatus.instance != null && !string.IsNullOrEmpty(DeviceStatus.instance.firmwareVersion))
        {
            deviceVersionSource = DeviceStatus.instance.firmwareVersion;
            deviceVersionParts = ExtractVersionParts(deviceVersionSource);
        }

        int[] releaseVersionParts = ExtractVersionParts(GetReleaseVersionSource(releaseInfo));
        if (logVersionComparison)
        {
            Debug.Log(
                "[IONUploadManager] Firmware check\n" +
                $"Device raw: '{deviceVersionSource}' -> [{FormatVersionParts(deviceVersionParts)}]\n" +
                $"Release version: '{releaseInfo.version}'\n" +
                $"Asset name: '{releaseInfo.assetName}' -> [{FormatVersionParts(releaseVersionParts)}]");
        }

        // Unlike DownloadLatestFirmwareBytes, a release version with no digits is reported as an
        // error rather than treated as newer.
        if (releaseVersionParts.Length == 0)
        {
            onError?.Invoke("Could not parse firmware version from latest release.");
            yield break;
        }

        if (deviceVersionParts == null || deviceVersionParts.Length == 0)
        {
            if (logVersionComparison)
            {
                Debug.Log("[IONUploadManager] Device firmware version missing; treating update as available.");
            }
            hasUpdate?.Invoke(true);
            yield break;
        }

        // Equal versions give false, as does a device that is ahead of the release.
        bool updateAvailable = CompareVersions(releaseVersionParts, deviceVersionParts) > 0;
        hasUpdate?.Invoke(updateAvailable);

        if (logVersionComparison)
        {
            Debug.Log(updateAvailable
                ? "[IONUploadManager] Firmware update available."
                : "[IONUploadManager] Firmware is same or newer on device.");
        }
    }

    /// <summary>
    /// Loads the cache first. If it is fresh and no refresh is forced, it returns with no request.
    /// Otherwise it makes a conditional request: 304 renews the cache, a failure falls back to
    /// stale cache if allowed, and success parses and saves the new metadata.
    /// </summary>
    public IEnumerator GetLatestFirmwareRelease(System.Action<FirmwareReleaseMetadata> onSuccess, System.Action<string> onError, bool forceRefresh = false, bool allowCachedFallback = true)
    {
        FirmwareReleaseMetadata cached = LoadCachedLatestFirmwareRelease();
        // forceRefresh skips only this shortcut; the cache is still used for the conditional
        // headers, the 304 case and the failure fallback.
        if (!forceRefresh && IsReleaseCacheFresh(cached))
        {
            cached.usedCachedResponse = true;
            onSuccess?.Invoke(cached);
            yield break;
        }

        using (UnityWebRequest releaseRequest = UnityWebRequest.Get(LatestFirmwareReleaseApi))
        {
            // The GitHub REST API rejects requests that carry no User-Agent header.
            releaseRequest.SetRequestHeader("User-Agent", FirmwareReleaseUserAgent);
            releaseRequest.SetRequestHeader("Accept", "application/vnd.github+json");
            releaseRequest.SetRequestHeader("X-GitHub-Api-Version", "2022-11-28");

            if (cached != null)
            {
                // The validators saved from the last response let the server reply 304 instead of
                // resending the release.
                if (!string.IsNullOrWhiteSpace(cached.etag))
                {
                    releaseRequest.SetRequestHeader("If-None-Match", cached.etag);
                }

                if (!string.IsNullOrWhiteSpace(cached.lastModified))
                {
                    releaseRequest.SetRequestHeader("If-Modified-Since", cached.lastModified);
                }
            }

            yield return releaseRequest.SendWebRequest();

            // A 304 is trusted only when a cached copy exists to stand in for the missing body.
            if (releaseRequest.responseCode == HttpStatusNotModified && cached != null)
            {
                // Restarting the timestamp gives the cached copy another six-hour window without a
                // request.
                cached.fetchedUtcTicks = System.DateTime.UtcNow.Ticks;
                cached.usedCachedResponse = true;
                cached.cacheWarning = string.Empty;
                SaveCachedLatestFirmwareRelease(cached);
                onSuccess?.Invoke(cached);
                yield break;
            }

            if (releaseRequest.result != UnityWebRequest.Result.Success)
            {
                string requestError = BuildReleaseRequestError(releaseRequest);
                // Stale metadata is used only when fallback is allowed; the warning travels with
                // it so callers can report it.
                if (cached != null && allowCachedFallback)
                {
                    cached.usedCachedResponse = true;
                    cached.cacheWarning = requestError;
                    Debug.LogWarning($"[IONUploadManager] {requestError} Using cached firmware release metadata.");
                    onSuccess?.Invoke(cached);
                }
                else
                {
                    onError?.Invoke(requestError);
                }
                yield break;
            }

            FirmwareReleaseMetadata parsedRelease = BuildFirmwareReleaseMetadata(
                releaseRequest.downloadHandler.text,
                releaseRequest.GetResponseHeader("ETag"),
                releaseRequest.GetResponseHeader("Last-Modified"));

            // Null covers an empty body, a release with no assets, no .bin asset, or an asset
            // without a download URL.
            if (parsedRelease == null)
            {
                onError?.Invoke("No firmware assets found in GitHub release.");
                yield break;
            }

            // Only a newly parsed release reaches this point, so the file always holds the newest
            // metadata that has a firmware asset.
            SaveCachedLatestFirmwareRelease(parsedRelease);
            onSuccess?.Invoke(parsedRelease);
        }
    }

    /// <summary>
    /// Returns null for a missing cache path, a missing file, unreadable JSON or an entry without a
    /// download URL. Read errors are logged, not thrown.
    /// </summary>
    public static FirmwareReleaseMetadata LoadCachedLatestFirmwareRelease()
    {
        string cachePath = GetFirmwareReleaseCachePath();
        if (string.IsNullOrEmpty(cachePath) || !File.Exists(cachePath))
        {
            return null;
        }

        try
        {
            FirmwareReleaseMetadata cached = JsonUtility.FromJson<FirmwareReleaseMetadata>(File.ReadAllText(cachePath));
            if (cached == null || !cached.HasFirmwareAsset)
            {
                return null;
            }

            // Marks any copy read from disk as cached; whether it is still fresh is decided
            // separately by IsReleaseCacheFresh.
            cached.usedCachedResponse = true;
            cached.cacheWarning = string.Empty;
            return cached;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning($"[IONUploadManager] Failed to read cached firmware release metadata: {ex.Message}");
            return null;
        }
    }

    private static FirmwareReleaseMetadata BuildFirmwareReleaseMetadata(string jsonText, string etag, string lastModified)
    {
        if (string.IsNullOrWhiteSpace(jsonText))
        {
            return null;
        }

        GitAPIData.ReleaseInfo releaseInfo = JsonUtility.FromJson<GitAPIData.ReleaseInfo>(jsonText);
        if (releaseInfo == null || releaseInfo.assets == null || releaseInfo.assets.Length == 0)
        {
            return null;
        }

        // Takes the first asset in array order whose name ends in .bin, compared
        // case-insensitively; any further .bin assets are ignored.
        GitAPIData.ReleaseAsset firmwareAsset = releaseInfo.assets
            .FirstOrDefault(asset => asset != null && !string.IsNullOrEmpty(asset.name) && asset.name.EndsWith(".bin", System.StringComparison.OrdinalIgnoreCase));
        if (firmwareAsset == null || string.IsNullOrWhiteSpace(firmwareAsset.browser_download_url))
        {
            return null;
        }

        string resolvedVersion = ResolveReleaseVersion(releaseInfo, firmwareAsset);
        string resolvedTitle = CleanReleaseField(releaseInfo.name);
        if (string.IsNullOrEmpty(resolvedTitle))
        {
            // With no release name and tag "1.2", the version becomes "v1.2" and the title
            // "Firmware v1.2".
            resolvedTitle = string.IsNullOrEmpty(resolvedVersion) ? "Latest firmware release" : $"Firmware {resolvedVersion}";
        }

        return new FirmwareReleaseMetadata
        {
            version = resolvedVersion,
            title = resolvedTitle,
            body = CleanReleaseField(releaseInfo.body),
            publishedAt = CleanReleaseField(releaseInfo.published_at),
            htmlUrl = CleanReleaseField(releaseInfo.html_url),
            assetName = CleanReleaseField(firmwareAsset.name),
            assetDownloadUrl = CleanReleaseField(firmwareAsset.browser_download_url),
            assetSizeBytes = Mathf.Max(0, firmwareAsset.size),
            assetDigest = CleanReleaseField(firmwareAsset.digest),
            etag = CleanReleaseField(etag),
            lastModified = CleanReleaseField(lastModified),
            fetchedUtcTicks = System.DateTime.UtcNow.Ticks,
            usedCachedResponse = false,
            cacheWarning = string.Empty
        };
    }

    /// <summary>
    /// Prefers the release tag; otherwise the digit runs in the asset name are joined with dots, so
    /// "fw-2_0_7.bin" gives "v2.0.7", and a name with no digits gives an empty string.
    /// </summary>
    private static string ResolveReleaseVersion(GitAPIData.ReleaseInfo releaseInfo, GitAPIData.ReleaseAsset firmwareAsset)
    {
        string version = CleanReleaseField(releaseInfo?.tag_name);
        if (!string.IsNullOrEmpty(version))
        {
            return BuildReleaseVersionDisplay(version);
        }

        int[] versionParts = ExtractVersionParts(firmwareAsset?.name);
        if (versionParts.Length == 0)
        {
            return string.Empty;
        }

        return BuildReleaseVersionDisplay(FormatVersionParts(versionParts));
    }

    /// <summary>
    /// The asset file name is preferred over the version, so comparisons use the file name's digits
    /// even when a tag exists.
    /// </summary>
    private static string GetReleaseVersionSource(FirmwareReleaseMetadata releaseInfo)
    {
        if (releaseInfo == null)
        {
            return string.Empty;
        }

        if (string.IsNullOrWhiteSpace(releaseInfo.assetName))
        {
            return releaseInfo.version;
        }

        return releaseInfo.assetName;
    }

    /// <summary>
    /// "1.2" becomes "v1.2", while "V1.2" and "beta-3" are returned unchanged because only a
    /// leading digit gets the prefix.
    /// </summary>
    private static string BuildReleaseVersionDisplay(string version)
    {
        string cleanVersion = CleanReleaseField(version);
        if (string.IsNullOrEmpty(cleanVersion))
        {
            return string.Empty;
        }

        if (cleanVersion.StartsWith("v", System.StringComparison.OrdinalIgnoreCase))
        {
            return cleanVersion;
        }

        return char.IsDigit(cleanVersion[0]) ? $"v{cleanVersion}" : cleanVersion;
    }

    /// <summary>
    /// Ticks of 0 or less, or ticks too large for DateTime, count as stale; a timestamp later than
    /// now gives a negative age and counts as fresh.
    /// </summary>
    private static bool IsReleaseCacheFresh(FirmwareReleaseMetadata metadata)
    {
        if (metadata == null || metadata.fetchedUtcTicks <= 0)
        {
            return false;
        }

        try
        {
            System.DateTime fetchedUtc = new System.DateTime(metadata.fetchedUtcTicks, System.DateTimeKind.Utc);
            return System.DateTime.UtcNow - fetchedUtc <= FirmwareReleaseCacheTtl;
        }
        catch (System.ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static void SaveCachedLatestFirmwareRelease(FirmwareReleaseMetadata metadata)
    {
        // Metadata without a download URL is never written, which matches the rule
        // LoadCachedLatestFirmwareRelease applies when reading.
        if (metadata == null || !metadata.HasFirmwareAsset)
        {
            return;
        }

        string cachePath = GetFirmwareReleaseCachePath();
        if (string.IsNullOrEmpty(cachePath))
        {
            return;
        }

        try
        {
            string directory = Path.GetDirectoryName(cachePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Written as indented JSON; the NonSerialized fields are left out.
            File.WriteAllText(cachePath, JsonUtility.ToJson(metadata, true));
        }
        catch (System.Exception ex)
        {
            // A failed write is only logged, so the fetch still succeeds without a cache.
            Debug.LogWarning($"[IONUploadManager] Failed to cache firmware release metadata: {ex.Message}");
        }
    }

    private static string GetFirmwareReleaseCachePath()
    {
        // Falls back to the temporary cache folder when persistentDataPath is empty; if both are
        // empty, load and save do nothing.
        string cacheDirectory = !string.IsNullOrEmpty(Application.persistentDataPath)
            ? Application.persistentDataPath
            : Application.temporaryCachePath;
        if (!string.IsNullOrEmpty(cacheDirectory))
        {
            return Path.Combine(cacheDirectory, FirmwareReleaseCacheFileName);
        }

        return string.Empty;
    }

    private static string BuildReleaseRequestError(UnityWebRequest request)
    {
        if (request == null)
        {
            return "Failed to fetch latest release info.";
        }

        // When there is no error text, the status code is used instead, giving for example "Failed
        // to fetch latest release info: HTTP 403".
        string detail = string.IsNullOrWhiteSpace(request.error) ? "HTTP " + request.responseCode : request.error;
        return "Failed to fetch latest release info: " + detail;
    }

    private static string CleanReleaseField(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// Returns null when the bytes pass and an error message otherwise. Both the size check and the
    /// digest check are skipped when the release gives no size or no sha256 digest.
    /// </summary>
    private static string VerifyFirmwareAsset(byte[] data, FirmwareReleaseMetadata releaseInfo)
    {
        int length = data?.Length ?? 0;
        if (releaseInfo.assetSizeBytes > 0 && length != releaseInfo.assetSizeBytes)
        {
            return $"Downloaded firmware size {length} does not match expected size {releaseInfo.assetSizeBytes} bytes.";
        }

        const string sha256Prefix = "sha256:";
        string digest = CleanReleaseField(releaseInfo.assetDigest);
        if (digest.StartsWith(sha256Prefix, System.StringComparison.OrdinalIgnoreCase))
        {
            string expected = digest.Substring(sha256Prefix.Length).Trim();
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(data ?? System.Array.Empty<byte>());
            }

            // BitConverter produces "AB-CD-…", so the dashes are removed before the
            // case-insensitive comparison with the release's hex digest.
            string actual = System.BitConverter.ToString(hash).Replace("-", string.Empty);
            if (!string.Equals(actual, expected, System.StringComparison.OrdinalIgnoreCase))
            {
                return "Downloaded firmware SHA-256 digest does not match the release digest.";
            }
        }

        return null;
    }

    private void UpdateDownloadProgress(float normalized)
    {
        // The value is clamped so the bar and text stay within 0–100%.
        float clamped = Mathf.Clamp01(normalized);
        if (ProgressBar != null)
        {
            ProgressBar.value = clamped;
        }
        if (TMPProgressText != null)
        {
            TMPProgressText.text = $"Downloading Firmware: {clamped * 100f:F1}%";
        }
    }

    /// <summary>
    /// Collects every run of digits in order, so "fw53_v1.5.0.bin" gives [53,1,5,0], and any digits
    /// in a prefix shift the comparison. A run too large for int becomes 0.
    /// </summary>
    private static int[] ExtractVersionParts(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return System.Array.Empty<int>();
        }

        MatchCollection matches = Regex.Matches(input, @"\d+");
        if (matches.Count == 0)
        {
            return System.Array.Empty<int>();
        }

        int[] parts = new int[matches.Count];
        for (int i = 0; i < matches.Count; i++)
        {
            if (!int.TryParse(matches[i].Value, out parts[i]))
            {
                parts[i] = 0;
            }
        }

        return parts;
    }

    /// <summary>
    /// The shorter array is padded with zeros: [1,5] and [1,5,0] are equal, while [1,10] beats
    /// [1,9,9] because 10 &gt; 9 at the second place.
    /// </summary>
    private static int CompareVersions(int[] left, int[] right)
    {
        left ??= System.Array.Empty<int>();
        right ??= System.Array.Empty<int>();

        int maxLength = Mathf.Max(left.Length, right.Length);
        for (int i = 0; i < maxLength; i++)
        {
            int l = i < left.Length ? left[i] : 0;
            int r = i < right.Length ? right[i] : 0;
            if (l != r)
            {
                return l.CompareTo(r);
            }
        }

        return 0;
    }

    private static string FormatVersionParts(int[] parts)
    {
        if (parts == null || parts.Length == 0)
        {
            return "";
        }

        return string.Join(".", parts);
    }

    public void GetFirmwareVersion()
    {
        // Sends the version request with an empty payload; this method does not wait for or read a
        // reply.
        ConnectionManager.instance.SendData(MessageTypes.GET_FIRMWARE_VERSION, -1, new byte[0]);
    }
}
