/*
 * Runs the app's startup connection flow: it shows the loading logo, checks that Bluetooth LE is
 * on, scans for a device, and then connects, lets the user pick among several devices, or falls
 * back to an offline screen. It also drives the firmware update flow: it asks the device for an
 * OTA update, shows progress while the device drops off, and turns numeric error codes into a
 * popup whose button action changes per code. Long steps are coroutines with fixed waits that
 * update LoadingLogo text, and popups open and close through DOTween scale and fade sequences. The
 * public Handle and Connect methods are the entry points for other code, which reaches this object
 * through the static instance set in Awake. Flags such as hasFirmwareError, doNotConnectToLast and
 * isFirmwareUpdating carry decisions from one of these separate calls to the next.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SELDEREX;
using SELDEREX.API;
using UnityEngine.UI;
using DG.Tweening;
using TMPro;

public class IntroAnimation : MonoBehaviour
{
	[SerializeField] GameObject logo;
	[SerializeField] TextMeshProUGUI text;
	[SerializeField] GameObject popUpWifiInfo;
	[SerializeField] GameObject popUpTurnOnBle;
	[SerializeField] GameObject popUpMultipleIons;
	[SerializeField] GameObject popUpLastIon;
	[SerializeField] GameObject popUpFirmware;
	[SerializeField] GameObject popUpFirmwareError;
	[SerializeField] GameObject popUpBigSurError;
	[SerializeField] GameObject popUpNoCartridge;
	[SerializeField] GameObject popBG;
	/// <summary>
	/// Device names from the last multi-device result, kept so ShowMultipleIonPopUp can still fill
	/// the picker after the last-device popup is cancelled.
	/// </summary>
	List<string> multipleIons;
	/// <summary>
	/// Set by CancelLastConnect and read by ConnectToLastWithDelay after its 3-second wait, so a
	/// cancel within that window stops the automatic connect.
	/// </summary>
	bool doNotConnectToLast;
	[SerializeField] TMP_InputField ssid;
	[SerializeField] TMP_InputField pw;

	[SerializeField] Button skipButton;


	/// <summary>
	/// Set true by HandleOKFirmwareError; while it is true, ScanSequence skips the BLE on/off check
	/// and goes straight to scanning.
	/// </summary>
	public bool hasFirmwareError;
	/// <summary>
	/// Local copy of DeviceStatus.isFirmwareUpdating; ScanForBleFirmwareError rescans only while
	/// this is true.
	/// </summary>
	bool isFirmwareUpdating;

	[SerializeField] GameObject disconnectArrow;

	/// <summary>
	/// Counts no-device results since the last ScanForBle call, which resets it to zero.
	/// </summary>
	int scanTryCount = 0;

	void Awake()
	{
		// Each Awake overwrites the static reference, so if several of these components exist, the
		// last one to wake is the one other code reaches.
		instance = this;

	}


	/// <summary>
	/// The listener currently attached to the firmware-error button, kept so the next error can
	/// remove it first; otherwise listeners would pile up and one click would run several handlers.
	/// </summary>
	UnityEngine.Events.UnityAction firmwareErrorAction;
	/// <summary>
	/// Stored by StartScan; true when the scan request came from the intro path.
	/// </summary>
	bool bleItro;
	/// <summary>
	/// StartCoroutine needs this GameObject to be active, so Init has to be called after it is
	/// enabled.
	/// </summary>
	public void Init()
	{
		StartCoroutine(IntroSequence());
	}

	/// <summary>
	/// skipDelay drops the first half-second wait, which is used when the user has just dismissed
	/// the BLE popup.
	/// </summary>
	void ScanForBle(bool skipDelay = false)
	{
		scanTryCount = 0;
		StartCoroutine(ScanSequence(skipDelay));
	}

	IEnumerator ScanSequence(bool skipDelay)
	{
		if (!skipDelay)
		{
			yield return new WaitForSeconds(0.5f);
		}

		LoadingLogo.instance.UpdateText("Checking for BLE...");
		LoadingLogo.instance.PlayFlashTriWhiteLoop();
		yield return new WaitForSeconds(1f);

		// Every platform branch passes the same state and connection style, so the result is the
		// same on each platform.
		if (Application.platform == RuntimePlatform.Android)
		{
			ConnectionManager.instance.Init(DeviceState.ScanningBLE, BLEConnectionStyle.CoreBluetooth);
		}
		else if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.IPhonePlayer)
		{
			ConnectionManager.instance.Init(DeviceState.ScanningBLE, BLEConnectionStyle.CoreBluetooth);
		}
		else if (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.WindowsPlayer)
		{
			ConnectionManager.instance.Init(DeviceState.ScanningBLE, BLEConnectionStyle.CoreBluetooth);
		}
		else
		{
			ConnectionManager.instance.Init(DeviceState.ScanningBLE, BLEConnectionStyle.CoreBluetooth);
		}

		// After a firmware error the BLE check is skipped and scanning starts at once.
		if (hasFirmwareError)
		{
			ScanForDevices();
		}
		else
		{
			yield return new WaitForSeconds(0.5f);

			if (ConnectionManager.instance.CheckForBle())
			{
				LoadingLogo.instance.UpdateText("BLE is On:)");
				LoadingLogo.instance.TurnOffTri();
				yield return new WaitForSeconds(0.5f);
				// With the bleplugin style the coroutine ends here without calling ScanForDevices.
				if (ConnectionManager.instance.bleStyle == BLEConnectionStyle.bleplugin)
				{
					LoadingLogo.instance.UpdateText("Using OS BLE Connection");
					yield return new WaitForSeconds(0.5f);
					yield break;
				}



				ScanForDevices();
			}
			else
			{
				LoadingLogo.instance.UpdateText("BLE is off:(");
				// The From() tweens animate from scale 0 and alpha 0 up to the popup's current
				// values; the flow stops here until HandleOkTurnOnBle runs.
				popUpTurnOnBle.SetActive(true);
				Sequence mySequence = DOTween.Sequence();
				mySequence.Append(
					popUpTurnOnBle.GetComponent<RectTransform>().DOScale(0f, 0.5f)
						.From()
						.SetEase(Ease.OutBack)
				);
				mySequence.Join(
					popUpTurnOnBle.GetComponent<CanvasGroup>().DOFade(0f, 1f)
						.From()
				);
				LoadingLogo.instance.KillLoading();
			}
		}


	}

	/// <summary>
	/// ResetBle in OnComplete puts scale and alpha back to 1 before hiding the popup, so the next
	/// From() animation starts from full size. Only then does the scan restart, without the initial
	/// delay.
	/// </summary>
	public void HandleOkTurnOnBle()
	{
		LoadingLogo.instance.PlayFlashTriWhiteLoop();
		Sequence mySequence = DOTween.Sequence();
		mySequence.Append(
			popUpTurnOnBle.GetComponent<RectTransform>().DOScale(0f, 0.5f)
				.SetEase(Ease.InCirc)
		);
		mySequence.Join(
			popUpTurnOnBle.GetComponent<CanvasGroup>().DOFade(0f, 0.5f)
		);

		mySequence.OnComplete(() =>
		{
			ResetBle();
			ScanForBle(true);
		});
	}

	void ScanForDevices()
	{
		LoadingLogo.instance.UpdateText("Scanning ION device...");
		LoadingLogo.instance.StartScan();
		StartScan(true);
	}

	/// <summary>
	/// With isIntro true this only logs, because ScanSequence has already called
	/// ConnectionManager.Init. Otherwise it fires the scan-start event, clears the device buttons
	/// and starts scanning again.
	/// </summary>
	public void StartScan(bool isIntro = false)
	{
		Debug.Log("StartScan");
		bleItro = isIntro;

		if (bleItro)
		{
			Debug.Log("Intro scan!");
		}
		else
		{
			ConnectionManager.instance.ONBLEStartScan.Invoke();
			ConnectionManager.instance.CleanIonButtons();
			ConnectionManager.instance.Init(DeviceState.ScanningBLE, BLEConnectionStyle.CoreBluetooth);
		}
	}


	/// <summary>
	/// If this object is inactive, only the firmware circle is stopped and no reconnect is
	/// attempted.
	/// </summary>
	public void ConnectToBleFirmwareError(string str)
	{
		LoadingLogo.instance.StopFirmWareCircleHard();
		if (gameObject.activeInHierarchy)
		{
			StartCoroutine(ConnectToBleErrorSequence(str));
		}
	}


	IEnumerator ConnectToBleErrorSequence(string str)
	{
		LoadingLogo.instance.UpdateText("Uh oh, looks like there was an error!");
		LoadingLogo.instance.ClearExtraText();
		yield return new WaitForSeconds(2f);
		LoadingLogo.instance.UpdateText("Let's reconnect to the device to find out the problem.");
		yield return new WaitForSeconds(2f);
		ConnectToBle(str);

	}


	/// <summary>
	/// When this object is inactive the call does nothing, so no connect attempt is made.
	/// </summary>
	public void ConnectToBle(string str)
	{
		if (gameObject.activeInHierarchy)
		{
			StartCoroutine(ConnectSequence(str));
		}

	}

	IEnumerator ConnectSequence(string str)
	{
		LoadingLogo.instance.EndScan();

		// Comparing with the stored last device only changes the message; the connect step that
		// follows is the same either way.
		if (str == LocalStorage.GetLastIon())
		{
			LoadingLogo.instance.UpdateText("Last Connected ION Device found...");
			LoadingLogo.instance.ClearExtraText();
		}
		else
		{
			LoadingLogo.instance.UpdateText("NEW ION Device found...");
		}

		yield return new WaitForSeconds(1f);

		LoadingLogo.instance.PlayFlashTriWhiteLoop();

		LoadingLogo.instance.UpdateText("Try connecting to: " + str);

		yield return new WaitForSeconds(1f);

		ConnectionManager.instance.Connect(str);

	}

	/// <summary>
	/// List overload: the result has several devices, so the user may have to choose one.
	/// </summary>
	public void ConnectToBle(List<string> ions)
	{
		

		if (gameObject.activeInHierarchy)
		{
			StartCoroutine(ShowMultipleIonPopUpSequence(ions));
		}

	}

	IEnumerator ShowMultipleIonPopUpSequence(List<string> ions)
	{
		LoadingLogo.instance.UpdateText("Multiple devices found...");
		multipleIons = ions;
		yield return new WaitForSeconds(1.5f);


		bool hasLastIon = false;
		// Linear search; the first match with the stored last device is enough.
		foreach (string item in multipleIons)
		{
			if (item == LocalStorage.GetLastIon())
			{
				Debug.Log(item + "=" + LocalStorage.GetLastIon());
				hasLastIon = true;
				break;
			}
		}

		// If the last device is in the list, its popup is shown and an automatic connect fires
		// after 3 seconds unless it is cancelled; otherwise the picker opens.
		if (hasLastIon)
		{
			// Cleared here so a cancel from an earlier round does not block this automatic
			// connect.
			doNotConnectToLast = false;
			LoadingLogo.instance.KillLoading();
			popUpLastIon.SetActive(true);
			popUpLastIon.GetComponent<PopUpLastIon>().Init();
			StartCoroutine(ConnectToLastWithDelay());
		}
		else
		{
			ShowMultipleIonPopUp();
		}
	}

	void ShowMultipleIonPopUp()
	{
		LoadingLogo.instance.KillLoading();
		popUpMultipleIons.SetActive(true);
		// The picker is filled from the stored multipleIons field, not from a parameter.
		popUpMultipleIons.GetComponent<PopUpMultipleIons>().Init(multipleIons);
		LoadingLogo.instance.UpdateText("Pick your device.");
	}



	public void ShowBigSurBug()
	{
		Debug.Log("ShowBigSurBug()");
		// Activates this object first, because the popup is its child and this may be called while
		// the object is hidden.
		this.gameObject.SetActive(true);
		LoadingLogo.instance.KillLoading();
		popUpBigSurError.SetActive(true);
	}

	public void CancelBigSur()
	{
		LoadingLogo.instance.KillLoading();
		this.gameObject.SetActive(false);
		popUpBigSurError.SetActive(false);
		MyScreen_Device_Status.instance.FadeAwayRefresh();
	}


	/// <summary>
	/// Hides the skip button and shows the backdrop; RefreshCartridge undoes both.
	/// </summary>
	public void ShowNoCartidgePopUP()
	{
		Debug.Log("ShowBigSurBug()");
		this.gameObject.SetActive(true);
		LoadingLogo.instance.KillLoading();
		popUpNoCartridge.SetActive(true);
		skipButton.gameObject.SetActive(false);

		ShowBG();
	}


	/// <summary>
	/// Reopens device status when connected, and the connect screen when not.
	/// </summary>
	public void RefreshCartridge()
	{
		this.gameObject.SetActive(false);
		popUpNoCartridge.SetActive(false);
		HideBG();

		if (ConnectionManager.instance.isConnected)
		{
			ScreenManager.instance.LoadScreen("Screen_Device_Status", "");
		}
		else
		{
			ScreenManager.instance.LoadScreen("Screen_Connect", "");
		}
	}



	public void ShowBG()
	{
		popBG.SetActive(true);
	}

	public void HideBG()
	{
		popBG.SetActive(false);
	}

	/// <summary>
	/// The screen loads at once while the popup animates out. In OnComplete, the zero-duration
	/// DOScale and DOFade calls restore scale and alpha to 1, so the next show starts at full size.
	/// </summary>
	public void LoadDeviceSettings()
	{
		ScreenManager.instance.LoadScreen("Screen_Device_Status", "");
		Sequence mySequence2 = DOTween.Sequence();
		mySequence2.Append(
		popUpBigSurError.GetComponent<RectTransform>().DOScale(0f, 0.5f)
			.SetEase(Ease.OutBack)
		);
		mySequence2.Join(
		popUpBigSurError.GetComponent<CanvasGroup>().DOFade(0f, 1f)
		);
		mySequence2.OnComplete(() =>
		{
			popUpBigSurError.GetComponent<RectTransform>().DOScale(1f, 0f);
			popUpBigSurError.GetComponent<CanvasGroup>().DOFade(1f, 0f);
			popUpBigSurError.SetActive(false);
			this.gameObject.SetActive(false);
		});
	}



	public void CancelLastConnect()
	{
		doNotConnectToLast = true;
		popUpLastIon.SetActive(false);
		ShowMultipleIonPopUp();
		return;
	}


	/// <summary>
	/// If the user cancelled during the 3-second wait, nothing happens and the picker shown by
	/// CancelLastConnect stays up.
	/// </summary>
	IEnumerator ConnectToLastWithDelay()
	{
		yield return new WaitForSeconds(3f);

		if (!doNotConnectToLast)
		{
			popUpLastIon.SetActive(false);
			LoadingLogo.instance.PlayFlashTriWhiteLoop();
			ConnectToBle(LocalStorage.GetLastIon());
		}


	}

	public void HandleMultipleIonButton(string str)
	{
		StartCoroutine(MultipleIonButtonSequence(str));
	}

	/// <summary>
	/// The picker hides first, and connecting starts 2 seconds later.
	/// </summary>
	IEnumerator MultipleIonButtonSequence(string str)
	{
		LoadingLogo.instance.PlayFlashTriWhiteLoop();
		popUpMultipleIons.SetActive(false);
		yield return new WaitForSeconds(0.5f);
		LoadingLogo.instance.UpdateText("Try connecting to: " + str);
		yield return new WaitForSeconds(1.5f);
		ConnectionManager.instance.Connect(str);
	}

	/// <summary>
	/// While DeviceStatus reports a firmware update, a no-device result leads to a rescan instead
	/// of the offline fallback.
	/// </summary>
	public void NoDevicesFound()
	{
		if (DeviceStatus.instance.isFirmwareUpdating)
		{
			Debug.Log("Firmware Updating Device NOT Found...");
			ScanForBleFirmwareError();
			return;
		}

		if (gameObject.activeInHierarchy)
		{
			StartCoroutine(NoDevicesFoundSequence());
		}


	}

	IEnumerator NoDevicesFoundSequence()
	{
		scanTryCount = scanTryCount + 1;

		LoadingLogo.instance.UpdateText("Unable to find device.");

		yield return new WaitForSeconds(1f);
		LoadingLogo.instance.UpdateText("Start working offline...");
		yield return new WaitForSeconds(1f);

		LoadingLogo.instance.TurnOffTri();
		// DOTween.KillAll stops every running tween, popups included, before the offline screen is
		// loaded.
		DOTween.KillAll();
		LoadingLogo.instance.ResetText();
		LoadingLogo.instance.KillLoading();
		ScreenManager.instance.LoadScreen("Screen_CESDemo", "");
		AppManager.Instance.ShowNoConnection(true);
	}

	public void HandleConnected()
	{
		LoadingLogo.instance.TurnOffTri();
		LoadingLogo.instance.KillLoading();
		ScreenManager.instance.LoadScreen("Screen_CESDemo", "");
	}

	/// <summary>
	/// Clears both the local flags and DeviceStatus.isFirmwareUpdating, so later scans and
	/// no-device results take the normal path.
	/// </summary>
	public void ResetFirmwareVariables()
	{
		hasFirmwareError = false;
		isFirmwareUpdating = false;
		DeviceStatus.instance.isFirmwareUpdating = false;
	}

	IEnumerator FirmwareSequence()
	{
		yield return new WaitForSeconds(1f);
	}

	public void HandleFirmwareCheck(string newFW)
	{
		StartCoroutine(CheckFirmwareSequence(newFW));
	}

	/// <summary>
	/// This is a plain string equality, so any difference counts as an update; for example "1.2"
	/// against an installed "1.2.0" leads to the Wi-Fi popup.
	/// </summary>
	IEnumerator CheckFirmwareSequence(string newFW)
	{
		yield return new WaitForSeconds(1.5f);
		if (newFW == DeviceStatus.instance.firmwareVersion)
		{
			LoadingLogo.instance.UpdateText("Firmware is up to date!");
			LoadingLogo.instance.TurnOffTri();
			yield return new WaitForSeconds(1f);
			LoadingLogo.instance.UpdateText("Loading Device Settings...");
			yield return new WaitForSeconds(1f);
			LoadingLogo.instance.ResetText();
			ScreenManager.instance.LoadScreen("Screen_Device_Status", "");


		}
		else
		{
			LoadingLogo.instance.UpdateText("There is a newer version: " + newFW);
			yield return new WaitForSeconds(1f);



			ShowWifiPopUP();

		}


	}


	void ShowWifiPopUP()
	{
		Debug.Log("ShowWifiPopUP()");

		LoadingLogo.instance.KillLoading();
		popUpWifiInfo.SetActive(true);
		// The popup is initialised before its From() animation, so its fields are set when it
		// appears.
		popUpWifiInfo.GetComponent<WifiInfoPopUp>().Init();
		Sequence mySequence = DOTween.Sequence();
		mySequence.Append(
			popUpWifiInfo.GetComponent<RectTransform>().DOScale(0f, 0.5f)
				.SetEase(Ease.OutBack)
				.From()
		);
		mySequence.Join(
			popUpWifiInfo.GetComponent<CanvasGroup>().DOFade(0f, 1f)
			.From()
		);
	}

	/// <summary>
	/// The update flags are set before the OTA command is sent, so a no-device result during the
	/// update goes to ScanForBleFirmwareError instead of going offline.
	/// </summary>
	IEnumerator UpdateFirmwareSequence()
	{
		Debug.Log("UpdateFirmwareSequence()");
		yield return new WaitForSeconds(1.5f);
		DeviceStatus.instance.isFirmwareUpdating = true;
		isFirmwareUpdating = true;
		LoadingLogo.instance.TurnOffTri();
		LoadingLogo.instance.UpdateText("Updating firmware...");
		LoadingLogo.instance.ShowLogo();
		LoadingLogo.instance.EndScan();
		LoadingLogo.instance.StartFirmwareCircle();


		ConnectionManager.instance.SendData(MessageTypes.AskOTACommand, -1, new byte[] { 1 }, false);

	}

	public void HandleFirmwareDisconnect()
	{
		LoadingLogo.instance.UpdateExtraText("Device just disconnected, that's expected:)");
		// Shows the arrow and extra text; ClearDisconnectFirmwareMessage removes them when the
		// circle finishes or an error arrives.
		disconnectArrow.SetActive(true);
	}

	public void ClearDisconnectFirmwareMessage()
	{
		disconnectArrow.SetActive(false);


		LoadingLogo.instance.ClearExtraText();
	}

	/// <summary>
	/// StartScan is called with its default of false, so the full path runs: the event fires, the
	/// buttons are cleared and scanning is re-initialised.
	/// </summary>
	void ScanForBleFirmwareError()
	{

		if (isFirmwareUpdating)
		{
			ConnectionManager.instance.Init(DeviceState.ScanningBLE, BLEConnectionStyle.CoreBluetooth);

			StartScan();



		}


	}

	/// <summary>
	/// Clears the disconnect message and the update flag before the success popup scales and fades
	/// in.
	/// </summary>
	public void HandleFirmwareCircleFinish()
	{
		ClearDisconnectFirmwareMessage();
		isFirmwareUpdating = false;
		LoadingLogo.instance.KillLoading();
		popUpFirmware.SetActive(true);
		Sequence mySequence = DOTween.Sequence();
		mySequence.Append(
			popUpFirmware.GetComponent<RectTransform>().DOScale(0f, 0.5f)
				.SetEase(Ease.OutBack)
				.From()
		);
		mySequence.Join(
			popUpFirmware.GetComponent<CanvasGroup>().DOFade(0f, 1f)
			.From()
		);
	}

	/// <summary>
	/// FirmwareSequence2 starts at once and does not wait for the popup's close animation.
	/// </summary>
	public void HandleOKUpdateFirmwareCompete()
	{
		Sequence mySequence = DOTween.Sequence();
		mySequence.Append(
			popUpFirmware.GetComponent<RectTransform>().DOScale(0f, 0.5f)
				.SetEase(Ease.OutBack)
		);
		mySequence.Join(
			popUpFirmware.GetComponent<CanvasGroup>().DOFade(0f, 1f)
		);
		mySequence.OnComplete(() =>
		{
			popUpFirmware.GetComponent<RectTransform>().DOScale(1f, 0f);
			popUpFirmware.GetComponent<CanvasGroup>().DOFade(1f, 0f);
			popUpFirmware.SetActive(false);
		});
		StartCoroutine(FirmwareSequence2());
	}

	/// <summary>
	/// Codes 1 to 4 show an error popup with their own button action, and code 4 reuses the retry
	/// handler of code 2. Code 99 is handled as success, and any other code, including the default
	/// 0, only cancels the timeout and returns.
	/// </summary>
	public void HandleBleFirmwareError(int errorCode = 0)
	{
		ResetFirmwareVariables();

		// The popup must have children named Main_Text and Default_Button.
		TextMeshProUGUI text = popUpFirmwareError.transform.Find("Main_Text").GetComponent<TextMeshProUGUI>();
		Button button = popUpFirmwareError.transform.Find("Default_Button").GetComponent<Button>();

		// Removes the previous code's listener before a new one is added.
		if (firmwareErrorAction != null)
		{
			button.onClick.RemoveListener(firmwareErrorAction);
		}

		switch (errorCode)
		{
			case 1:
				text.text = "Error code: 1, Wifi connection error, please enter your WIFI info and pw again.";
				firmwareErrorAction = () => FirmwareError1();
				button.onClick.AddListener(firmwareErrorAction);
				break;
			case 2:
				text.text = "Error code: 2, The JSON file could not be loaded, please try again.";
				firmwareErrorAction = () => FirmwareError2();
				button.onClick.AddListener(firmwareErrorAction);
				break;
			case 3:
				text.text = "Error code: 3, The firmware is already up to date.";
				firmwareErrorAction = () => FirmwareError3();
				button.onClick.AddListener(firmwareErrorAction);
				break;
			case 4:
				text.text = "Error code: 4, Something went wrong while updating, please try again.";
				firmwareErrorAction = () => FirmwareError2();
				button.onClick.AddListener(firmwareErrorAction);
				break;
			case 99:
				ConnectionManager.instance.CancelFirmwareErrorTimeout();
				HandleOKUpdateFirmwareCompete();
				return;
			// No popup appears and the firmware flags stay cleared by ResetFirmwareVariables.
			default:
				ConnectionManager.instance.CancelFirmwareErrorTimeout();
				return;
		}

		ConnectionManager.instance.CancelFirmwareErrorTimeout();

		// Closes the success popup and the disconnect message in case they are still showing when
		// the error arrives.
		popUpFirmware.SetActive(false);
		ClearDisconnectFirmwareMessage();
		isFirmwareUpdating = false;
		DeviceStatus.instance.isFirmwareUpdating = false;
		LoadingLogo.instance.KillLoading();
		popUpFirmwareError.SetActive(true);
		Sequence mySequence = DOTween.Sequence();
		mySequence.Append(
			popUpFirmwareError.GetComponent<RectTransform>().DOScale(0f, 0.5f)
				.SetEase(Ease.OutBack)
				.From()
		);
		mySequence.Join(
			popUpFirmwareError.GetComponent<CanvasGroup>().DOFade(0f, 1f)
			.From()
		);


	}

	void FirmwareError1()
	{
		HideFirmwareError();

		// The 1.5-second delay outlasts the hide sequence, whose longest tween is the 1-second
		// fade, so the Wi-Fi popup opens after the error popup has gone.
		DOVirtual.DelayedCall(1.5f, ShowWifiPopUP);
	}

	void FirmwareError2()
	{

		HideFirmwareError();
		// Retries by sending the OTA command again through the same update sequence.
		StartCoroutine(UpdateFirmwareSequence());
	}

	void FirmwareError3()
	{
		HideFirmwareError();

		// When not connected, the popup is only hidden and no screen is loaded.
		if (ConnectionManager.instance.isConnected)
		{
			ScreenManager.instance.LoadScreen("Screen_Device_Status", "");
		}
	}

	void HideFirmwareError()
	{
		Sequence mySequence = DOTween.Sequence();
		// OnComplete restores scale and alpha before deactivating, so the From() animation in
		// HandleBleFirmwareError starts from full size next time.
		mySequence.Append(
			popUpFirmwareError.GetComponent<RectTransform>().DOScale(0f, 0.5f)
				.SetEase(Ease.OutBack)
		);
		mySequence.Join(
			popUpFirmwareError.GetComponent<CanvasGroup>().DOFade(0f, 1f)

		);
		mySequence.OnComplete(() =>
		{
			popUpFirmwareError.GetComponent<RectTransform>().DOScale(1f, 0f);
			popUpFirmwareError.GetComponent<CanvasGroup>().DOFade(1f, 0f);
			popUpFirmwareError.SetActive(false);
		});
	}

	public void HandleOKFirmwareError()
	{
		HideFirmwareError();
		// Setting this makes the following ScanSequence skip the BLE check.
		hasFirmwareError = true;
		StartCoroutine(FirmwareSequence3());
	}

	IEnumerator FirmwareSequence2()
	{
		LoadingLogo.instance.PlayFlashTriWhiteLoop();
		LoadingLogo.instance.UpdateText("Firmware Update Success!");
		yield return new WaitForSeconds(1f);
		LoadingLogo.instance.UpdateText("Reconnecting to ION.");
		yield return new WaitForSeconds(1f);
		// The flags are cleared before ScanForBle, so a no-device result now takes the offline
		// path.
		DeviceStatus.instance.isFirmwareUpdating = false;
		isFirmwareUpdating = false;
		ScanForBle();
	}

	IEnumerator FirmwareSequence3()
	{
		LoadingLogo.instance.PlayFlashTriWhiteLoop();
		LoadingLogo.instance.UpdateText("Firmware Error!");
		yield return new WaitForSeconds(1f);
		LoadingLogo.instance.UpdateText("Reconnecting to ION.");
		yield return new WaitForSeconds(1f);
		// hasFirmwareError is still true here, so ScanSequence goes straight to scanning.
		ScanForBle();
	}

	public static IntroAnimation instance;

	public void SkipIntro()
	{
		// Stops all tweens so popup animations still running cannot reactivate or resize anything
		// after the screen changes.
		DOTween.KillAll();
		LoadingLogo.instance.ResetText();
		LoadingLogo.instance.KillLoading();
		popUpLastIon.SetActive(false);
		popUpMultipleIons.SetActive(false);


		if (ConnectionManager.instance.isConnected)
		{
			ScreenManager.instance.LoadScreen("Screen_Main_Menu", "");
		}
		else
		{
			ScreenManager.instance.LoadScreen("Screen_Connect", "");
		}
	}

	void ResetWifiInfo()
	{
		Debug.Log("ResetWifiInfo()");

		// Zero-duration tweens return scale and alpha to 1 before the popup is hidden.
		popUpWifiInfo.GetComponent<RectTransform>().DOScale(1f, 0f);
		popUpWifiInfo.GetComponent<CanvasGroup>().DOFade(1f, 0f);
		popUpWifiInfo.SetActive(false);
	}

	void ResetBle()
	{
		popUpTurnOnBle.GetComponent<RectTransform>().DOScale(1f, 0f);
		popUpTurnOnBle.GetComponent<CanvasGroup>().DOFade(1f, 0f);
		popUpTurnOnBle.SetActive(false);
	}

	IEnumerator IntroSequence()
	{
		// Both popups are reset first, so scale or alpha left over from an earlier run does not
		// affect this one.
		ResetWifiInfo();
		ResetBle();

		LoadingLogo.instance.ResetText();
		LoadingLogo.instance.GetComponent<CanvasGroup>().alpha = 1f;
		LoadingLogo.instance.ShowLogo();
		yield return new WaitForSeconds(1f);
		LoadingLogo.instance.ShowText();

		// When a device is already connected, only the logo and text are shown and no scan starts.
		if (!ConnectionManager.instance.isConnected)
		{
			ScanForBle();
		}

	}
}
