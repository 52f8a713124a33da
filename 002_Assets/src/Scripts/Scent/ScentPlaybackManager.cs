/*
 * Drives the connected scent device from the scent editor: it keeps a per-channel table of core
 * odor assets, plays timeline blocks, and streams preview bursts. Device events fill the table;
 * OnScentNameReceived replaces one channel entry at a time, using the cartridge name stored by
 * OnCartridgeNameReceived. Every playback and preview path is paced by BurstUpdateInterval, which
 * the send-rate field edits. For each burst, the code queues OdorantCommands on OdorantManager,
 * sends UpdateOdorant, then clears the queue. The bCanPlay flag adds one interval of delay when a
 * new preview starts right after another.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;

public class ScentPlaybackManager : Singleton<ScentPlaybackManager>
{
	public ScentTimeline scentTimeline;

	public ScentCreatorTools scentCreatorTools;

	public ScentData tempScentData;

	[FormerlySerializedAs("odorantConfigs")]
	public OdorAsset[] coreOdorAssets;

	private bool shouldPlay;

	public TMP_InputField SendRateInput;

	public TMP_InputField PlayBurstInputField;

	/// <summary>
	/// Cleared for one BurstUpdateInterval by ScentPlayBackSpamDelay whenever a preview starts.
	/// </summary>
	private bool bCanPlay = true;

	/// <summary>
	/// Seconds between bursts; typed input keeps it between 0.25 and 2, but UpdateSendRate does not
	/// clamp.
	/// </summary>
	public float BurstUpdateInterval = 0.95f;

	private Coroutine ScentPreviewLoopCo;

	private Coroutine PlayOdorPreviewCo;

	private Coroutine SmellPlaybackLoopCo;

	private bool _listenersBound;

	/// <summary>
	/// Holds the last cartridge name the device reported, and is copied into each asset built from
	/// a scent-name reply.
	/// </summary>
	private string CartridgeName = "NotSet";

	/// <summary>
	/// Builds a single-odor asset at full byte intensity 255 and replaces the entry for that
	/// channel; a channelIndex outside coreOdorAssets throws.
	/// </summary>
	private void OnScentNameReceived(string scentName, int channelIndex)
	{
        OdorAsset updateAsset = new OdorAsset();
        updateAsset.odorName = scentName;
        updateAsset.mixCount = 1;
        updateAsset.formulasData = new List<FormulaData>();
        FormulaData formulaData = default(FormulaData);
        formulaData.odor = scentName;
        formulaData.intensity = 255;
        updateAsset.formulasData.Add(formulaData);
        updateAsset.cartridgeName = CartridgeName;
        coreOdorAssets[channelIndex] = updateAsset;
    }

	private void OnEnable()
	{
		// Skips the reset unless a device is connected and its tube data is present.
		if (ConnectionManager.instance == null || !ConnectionManager.instance.isConnected || DeviceStatus.instance == null || DeviceStatus.instance.tubeData == null)
		{
			return;
		}
		for (int i = 0; i < DeviceStatus.instance.tubeData.Length; i++)
		{
			Debug.Log("Reset Scent Max Tube");
			// Sets every tube back to 200 each time this component is enabled.
			DeviceStatus.instance.SetSMaxT(i, 200);
		}
	}

	private void OnDeviceConnected()
	{
		if (!(DeviceStatus.instance == null))
		{
			DeviceStatus.instance.GetScentPackName();
			StartCoroutine(RequestScentNames());
		}
	}

	private void Start()
	{
		// Binding comes first so replies to the name requests sent by OnDeviceConnected are
		// caught.
		BindListeners();
		if (ConnectionManager.instance != null && ConnectionManager.instance.isConnected)
		{
			OnDeviceConnected();
		}
		// This placeholder name is what ScentTimeline.AddScentBlock refuses, so no block is added
		// until a scent is picked.
		tempScentData.ScentName = "SELECT SCENT";
		SendRateInput.text = BurstUpdateInterval.ToString();
		SendRateInput.onValueChanged.AddListener(OnSendRateInputChanged);
		PlayBurstInputField.text = "3";
	}

	private void OnDestroy()
	{
		UnbindListeners();
	}

	private void BindListeners()
	{
		// The flag stops a second bind from adding each listener twice.
		if (!_listenersBound)
		{
			SELDEREXMessage.OnScentNameReceived.AddListener(OnScentNameReceived);
			SELDEREXMessage.OnCartridgeNameReceived.AddListener(OnCartridgeNameReceived);
			if (ConnectionManager.instance != null)
			{
				ConnectionManager.instance.OnBLEConnected.AddListener(OnDeviceConnected);
			}
			_listenersBound = true;
		}
	}

	private void UnbindListeners()
	{
		if (_listenersBound)
		{
			SELDEREXMessage.OnScentNameReceived.RemoveListener(OnScentNameReceived);
			SELDEREXMessage.OnCartridgeNameReceived.RemoveListener(OnCartridgeNameReceived);
			if (ConnectionManager.instance != null)
			{
				ConnectionManager.instance.OnBLEConnected.RemoveListener(OnDeviceConnected);
			}
			_listenersBound = false;
		}
	}

	private void OnCartridgeNameReceived(string cartridgeName)
	{
		CartridgeName = cartridgeName;
	}

	private IEnumerator RequestScentNames()
	{
		// Falls back to 10 channels when the asset table is empty or unassigned.
		int channelCount = ((coreOdorAssets == null || coreOdorAssets.Length == 0) ? 10 : coreOdorAssets.Length);
		for (int i = 0; i < channelCount; i++)
		{
			// Checked before every request, so a disconnect mid-loop ends the requests early.
			if (ConnectionManager.instance == null || !ConnectionManager.instance.isConnected)
			{
				yield break;
			}
            ConnectionManager.instance.SendData(MessageTypes.GetScentName, i);
			// Sends one request every 30 ms instead of all at once.
			yield return new WaitForSeconds(0.03f);
		}
	}

	private void OnApplicationQuit()
	{
	}

	private void OnSendRateInputChanged(string input)
	{
		float result = 0f;
		if (!float.TryParse(input, out result))
		{
			return;
		}
		// Clamps to 0.25–2; for example "0.1" becomes 0.25 and the field is rewritten to "0.25".
		if (result < 0.25f)
		{
			result = 0.25f;
			SendRateInput.text = "0.25";
		}
		if (result > 2f)
		{
			result = 2f;
			SendRateInput.text = "2.0";
		}
		// Single-character input such as "1" is parsed and clamped but not stored, so the interval
		// changes only once at least two characters are typed.
		if (input.Length > 1)
		{
			BurstUpdateInterval = result;
		}
	}

	public void CreateScentOnTimeline()
	{
		scentTimeline.AddScentBlock();
		HideModal();
	}

	public void RemoveScentFromTimeline()
	{
		// Works on the block that covers the timestamp held in tempScentData.
		ScentBlock scentBlock = GetScentBlock(tempScentData.Timestamp);
		if (scentBlock != null)
		{
			scentTimeline.RemoveScentBlock(scentBlock);
		}
	}

	public ScentBlock GetScentBlock(float timeStamp)
	{
		return scentTimeline.GetCurrentScentBlock(timeStamp);
	}

	public ScentBlock GetScentBlockAtCurrentTime()
	{
		float timeStamp = Singleton<MediaPlaybackManager>.Instance.GetTimeStamp();
		return scentTimeline.GetCurrentScentBlock(timeStamp);
	}

	/// <summary>
	/// Updates the block under tempScentData's timestamp, if one exists, and always updates
	/// tempScentData, so a block added later takes this formula.
	/// </summary>
	public void AdjustScentWithFormula(SavedFormula formula)
	{
		ScentBlock scentBlock = GetScentBlock(tempScentData.Timestamp);
		if (scentBlock != null)
		{
			scentBlock.SetName(formula.name);
			scentBlock.timedOdor.formula = formula;
			scentBlock.ChangeHueBasedOnFormula();
		}
		tempScentData.ScentName = formula.name;
		tempScentData.SavedFormula = formula;
		scentCreatorTools.ShowCurrentScentName(tempScentData.ScentName);
		scentCreatorTools.EnableAddButton();
	}

	/// <summary>
	/// Same as AdjustScentWithFormula, but takes its name and formula from an existing TimedOdor
	/// and leaves the add button as it is.
	/// </summary>
	public void AdjustScent(TimedOdor timedOdor)
	{
		ScentBlock scentBlock = GetScentBlock(tempScentData.Timestamp);
		if (scentBlock != null)
		{
			scentBlock.SetName(timedOdor.odorName);
			scentBlock.timedOdor.formula = timedOdor.formula;
			scentBlock.ChangeHueBasedOnFormula();
		}
		tempScentData.ScentName = timedOdor.odorName;
		tempScentData.SavedFormula = timedOdor.formula;
		scentCreatorTools.ShowCurrentScentName(tempScentData.ScentName);
	}

	public void AdjustScentBlockDuration(ScentBlock scentBlock, int duration)
	{
		scentTimeline.EditScentBlockDuration(scentBlock, duration);
	}

	public void UpdateScentCreatorTools(float timeStamp)
	{
		ScentBlock scentBlock = scentTimeline.GetCurrentScentBlock(timeStamp);
		scentCreatorTools.AdjustSliders(scentBlock);
	}

	/// <summary>
	/// The timestamp is ignored; the caller supplies the block directly.
	/// </summary>
	public void UpdateScentCreatorTools(float timeStamp, ScentBlock scentBlock)
	{
		scentCreatorTools.AdjustSliders(scentBlock);
	}

	public void DisplayEditMode()
	{
		scentCreatorTools.DisplayEditMode();
	}

	public void DisplayCreateMode()
	{
		scentCreatorTools.DisplayCreateMode();
	}

	public void SaveOMDFile()
	{
		scentTimeline.Save();
	}

	public void LoadOMDFile()
	{
		scentTimeline.Load();
	}

	public void PlayScentBlock(ScentBlock scentBlock)
	{
		if (ConnectionManager.instance.isConnected)
		{
			scentBlock.PlayScent();
		}
	}

	public IEnumerator SmellPlaybackLoop()
	{
		// Each pass plays the block under the current media time, if any, and then waits one
		// interval. The loop runs while shouldPlay is false, and StopSmellPlayback ends it through
		// SmellPlaybackLoopCo.
		while (!shouldPlay)
		{
			ScentBlock currentScentBlockAtCurrentTime = GetScentBlockAtCurrentTime();
			if (currentScentBlockAtCurrentTime != null)
			{
				PlayScentBlock(currentScentBlockAtCurrentTime);
			}
			yield return new WaitForSeconds(BurstUpdateInterval);
		}
	}

	public void StartSmellPlayback()
	{
		SmellPlaybackLoopCo = StartCoroutine(SmellPlaybackLoop());
	}

	public void StopSmellPlayback()
	{
		// Each handle is stopped only if it was started; a handle that is overwritten by a later
		// start is not tracked.
		if (PlayOdorPreviewCo != null)
		{
			StopCoroutine(PlayOdorPreviewCo);
		}
		if (ScentPreviewLoopCo != null)
		{
			StopCoroutine(ScentPreviewLoopCo);
		}
		if (SmellPlaybackLoopCo != null)
		{
			StopCoroutine(SmellPlaybackLoopCo);
		}
	}

	public void PlayScentPreview(SavedFormula formula, float duration)
	{
		if (ConnectionManager.instance.isConnected)
		{
			ScentPreviewLoopCo = StartCoroutine(ScentPreviewLoop(formula, duration));
		}
	}

	private IEnumerator ScentPreviewLoop(SavedFormula formula, float duration)
	{
		// When a preview began less than an interval ago, waits one interval once before
		// continuing.
		if (!bCanPlay)
		{
			yield return new WaitForSeconds(BurstUpdateInterval);
		}
		StartCoroutine(ScentPlayBackSpamDelay());
		List<FormulaData> dataList = formula.formulaDataList;
		List<OdorantCommand> odorCommands = new List<OdorantCommand>();
		// Only odors with intensity above zero are sent; for each one, the channel is found by
		// matching odorName, and First throws if no core asset has that name.
		for (int i = 0; i < dataList.Count; i++)
		{
			int intensity = Mathf.FloorToInt(dataList[i].intensity);
			if (intensity > 0)
			{
				int index = coreOdorAssets.Select((OdorAsset asset, int idx) => new { asset, idx }).First(x => x.asset.odorName == dataList[i].odor).idx;
				OdorantCommand item = new OdorantCommand(coreOdorAssets[index], OdorantAlgorithm.DynamicSSR, (byte)intensity);
                item.Intensity = (byte)intensity;
				odorCommands.Add(item);
			}
		}
		float elaspedTime = 0f;
		// Bursts repeat until the interval sum reaches duration; for example, duration 3 with
		// interval 0.95 gives sums 0.95, 1.9, 2.85 and 3.8, so 4 bursts.
		while (elaspedTime < duration)
		{
			elaspedTime += BurstUpdateInterval;
			foreach (OdorantCommand item2 in odorCommands)
			{
				OdorantManager.instance.AddCommand(item2);
			}
			ConnectionManager.instance.SendData(MessageTypes.UpdateOdorant);
			OdorantManager.instance.ClearCommands();
			yield return new WaitForSeconds(BurstUpdateInterval);
		}
	}

	public void PlayOdorPreview(SavedFormula newFormula, float duration, int channelIndex)
	{
		if (ConnectionManager.instance.isConnected)
		{
			PlayOdorPreviewCo = StartCoroutine(ScentTubeLoop(newFormula, duration, channelIndex));
			// The analytics odor is read from formulaDataList by channel index, so the list needs
			// an entry at that index.
			DataAnalyticsEvents.RecordChannelPreviewed(DeviceStatus.instance.scentPackName, newFormula.formulaDataList[channelIndex].odor, Singleton<AppManager>.Instance.isDevModeEnabled);
		}
	}

	private IEnumerator ScentTubeLoop(SavedFormula newFormula, float duration, int channelIndex)
	{
		if (!bCanPlay)
		{
			yield return new WaitForSeconds(BurstUpdateInterval);
		}
		StartCoroutine(ScentPlayBackSpamDelay());
		_ = newFormula;
		// Finds the formula entry whose odor matches this channel's asset name; if there is no
		// match, nothing is sent.
		FormulaData? formulaDataFromChannelIndex = GetFormulaDataFromChannelIndex(newFormula, channelIndex);
		if (formulaDataFromChannelIndex.HasValue)
		{
			OdorantCommand item = new OdorantCommand(coreOdorAssets[channelIndex], OdorantAlgorithm.DynamicSSR, (byte)Mathf.FloorToInt(formulaDataFromChannelIndex.Value.intensity));
			float elaspedTime = 0f;
			while (elaspedTime < duration)
			{
				elaspedTime += BurstUpdateInterval;
				// When the device is not ready, the loop logs a warning and waits one extra
				// interval, then sends anyway.
				if (!ConnectionManager.instance.bIsDeviceReady)
				{
					Debug.LogWarning("<b>[SELDEREX]</b> PlayOdor attempted when device is not yet ready to play an odor.");
					yield return new WaitForSeconds(BurstUpdateInterval);
				}
				OdorantManager.instance.AddCommand(item);
				ConnectionManager.instance.SendData(MessageTypes.UpdateOdorant);
				OdorantManager.instance.ClearCommands();
				yield return new WaitForSeconds(BurstUpdateInterval);
			}
		}
	}

	/// <summary>
	/// Returns the first entry whose odor equals the channel's odorName, or null.
	/// </summary>
	private FormulaData? GetFormulaDataFromChannelIndex(SavedFormula formulaToSearchThrough, int channelIndex)
	{
		foreach (FormulaData value in formulaToSearchThrough.formulaDataList)
		{
			if (value.odor == coreOdorAssets[channelIndex].odorName)
			{
				return value;
			}
		}
		return null;
	}

	private IEnumerator ScentPlayBackSpamDelay()
	{
		bCanPlay = false;
		yield return new WaitForSeconds(BurstUpdateInterval);
		bCanPlay = true;
	}

	public void ShowModal()
	{
		scentCreatorTools.ShowModal();
	}

	public void HideModal()
	{
		scentCreatorTools.HideModal();
	}

	public float GetPreviewDuration()
	{
		return BurstUpdateInterval;
	}

	/// <summary>
	/// Sets the interval directly, without the 0.25–2 clamp used for typed input.
	/// </summary>
	public void UpdateSendRate(float SendRate)
	{
		BurstUpdateInterval = SendRate;
		SendRateInput.text = SendRate.ToString();
	}

	public void UpdateBurstCount(int BurstCount)
	{
		PlayBurstInputField.text = BurstCount.ToString();
	}
}
