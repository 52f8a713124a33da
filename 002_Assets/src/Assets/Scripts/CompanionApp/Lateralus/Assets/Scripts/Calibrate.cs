/*
 * Drives the calibration panel for one tube, where a scrollbar sets that tube's sMaxT in
 * DeviceStatus and a held button fires test bursts. Init must run first: it starts the burst
 * coroutine, records the tube, loads the stored value and builds the OdorantCommand that every
 * burst reuses. The scrollbar value is sMaxT divided by maxValue (200), so a stored 150 shows 0.75
 * and "75%". OnChange only updates the text and handle colour, while SnapScroll and Reset write
 * the value back through DeviceStatus.SetSMaxT. While isTesting is set, the coroutine calls
 * TestScent every BurstUpdateInterval seconds.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Components;
using SELDEREX.Data;


public class Calibrate : Odorant
{
	public Scrollbar scrollbar;
	public TextMeshProUGUI scrollText;
	public TextMeshProUGUI scentText;

	private float maxTPer = 0.5f;
	private int defaultValue = 100;
	private int maxValue = 200;
	private int incSize = 1;
	private int maxTInt;
	private int tube;
	private Transform animationHolder;
	[SerializeField] public GameObject testAnimationPrefab;
	public float BurstUpdateInterval = 0.05f;
	private bool isTesting = false;
	private bool isFirstTime = true;
	[SerializeField] public Image scrollHandle;

	private bool shouldStop;

	public void Init(int i)
	{

		StartCoroutine(CoprocessOdorantCommand());

		tube = i;
		animationHolder = GameObject.Find("Test_Animation_Holder").transform;
		scentText.text = i.ToString() + "-" + DeviceStatus.instance.tubeData[i].name;
		float startPer = (float)DeviceStatus.instance.tubeData[i].sMaxT;
		// Maps the stored value onto the 0–1 scrollbar range, so 100 becomes 0.5.
		maxTPer = startPer / maxValue;
		OnChange(maxTPer);
		scrollbar.value = maxTPer;
		
		OdorantCommand =
				new OdorantCommand(
				    odorAsset,
				    OdorantAlgorithm.AbsoluteIntensityFlatSpikyTail,
				    Intensity
				);	
	}

	public void Reset()
	{
		float defaultPer = 100f;
		// 100 / 200 gives 0.5, shown as "50%".
		maxTPer = (float)defaultPer / maxValue;
		OnChange(maxTPer);
		scrollbar.value = maxTPer;
		DeviceStatus.instance.SetSMaxT(tube, 100);
		scrollHandle.color = GradientColor.gradient.Evaluate(maxTPer);
	}

	public void SnapScroll()
	{
		scrollbar.value = maxTPer;
		// Rounds back to the stored scale, so 0.503 × 200 = 100.6 becomes 101.
		int snappedInt = Mathf.RoundToInt(maxTPer * maxValue);
		DeviceStatus.instance.SetSMaxT(tube, snappedInt);
		scrollHandle.color = GradientColor.gradient.Evaluate(maxTPer);
	}
	public void OnChange(float v)
	{
		maxTInt = Mathf.RoundToInt(v * maxValue);
		maxTPer = v;
		var per = Mathf.Round(v * 100).ToString() + "%";
		scrollText.text = per;
		scrollHandle.color = GradientColor.gradient.Evaluate(maxTPer);
	}
	private string ConvertIntToString(int i)
	{
		string s = "";
		// Offsets from 100 and divides by 10 with integer truncation, so 150 becomes "+5", 80
		// becomes "-2" and 100 becomes "0".
		i -= 100;
		i /= 10;
		if (i > 0)
		{
			s = '+' + i.ToString();
		}
		else
		{
			s = i.ToString();
		}

		return s;
	}

	public void OnButtonDown()
	{
		isTesting = true;
	}
	public void OnButtonUp()
	{
		isTesting = false;
	}

	public void TestScent()
	{
		GameObject g = Instantiate(testAnimationPrefab, animationHolder);

		// Copying only the RGB channels keeps the prefab's own alpha.
		Color color = g.GetComponent<Image>().color;
		
		Color c1 =  GradientColor.gradient.Evaluate(maxTPer);

		color.r = c1.r;
		color.g = c1.g;
		color.b = c1.b;

		g.GetComponent<Image>().color = color;
		Destroy(g, 1f);

		// Queues the command, sends it, then clears the queue so bursts don't pile up.
		OdorantManager.instance.AddCommand(OdorantCommand);
		ConnectionManager.instance.SendData(MessageTypes.Odorant);
		OdorantManager.instance.ClearCommands();
	}
	

	public IEnumerator CoprocessOdorantCommand()
	{
		
		while (!shouldStop)
		{
			if (isTesting){
				TestScent();
			}
			// At the default 0.05 s this is about 20 bursts per second while the button is held.
			yield return new WaitForSeconds(BurstUpdateInterval);
		}
	}
}
