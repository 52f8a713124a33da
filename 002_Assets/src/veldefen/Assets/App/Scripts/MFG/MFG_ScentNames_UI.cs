/*
 * Is one scent row: it shows the tube number, scent name and burst count. A fill bar tweens over 2
 * seconds to the share of 40000 bursts still remaining, tinted by GradientColor.gradient at that
 * share.
 */
using DG.Tweening;
using SELDEREX;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MfgScentName_UI : MonoBehaviour
{
	[SerializeField] private TextMeshProUGUI tubeNumTF;
	public TMP_InputField scentNameTF;
	private int tube;

	[SerializeField] private TextMeshProUGUI burstCountTF;
	[SerializeField] private Image fill;

	public void Init(int i)
	{
		tubeNumTF.text = "# " + i.ToString();
		tube = i;
		
		burstCountTF.text = DeviceStatus.instance.tubeData[i].burstCount.ToString();
		
		scentNameTF.text = DeviceStatus.instance.tubeData[i].name;
		
		// The int is divided by a float, so the result is fractional. For example, 10000 bursts
		// gives 1 - 0.25 = 0.75, and counts above 40000 give a negative value.
		float percent = 1f - DeviceStatus.instance.tubeData[i].burstCount / 40000f;
		fill.DOFillAmount(percent, 2);
		fill.color = GradientColor.gradient.Evaluate(percent);
		
	}

	public void SetSentName(string str)
	{
		scentNameTF.text = str;
	}
}
