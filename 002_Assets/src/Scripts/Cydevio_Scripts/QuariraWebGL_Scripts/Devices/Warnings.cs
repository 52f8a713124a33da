/*
 * Activates the overlay and writes one line for each DeviceStatus check that failed: battery,
 * burst count and scent pack, in that order, joined by newlines. With no failures the text becomes
 * empty. The overlay is shown even without a text label or DeviceStatus, and its old text is then
 * left untouched.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

// The device warnings overlay: lists what DeviceStatus found wrong after its last read.
public class Warnings : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI warningsText;

    public void Show()
    {
        gameObject.SetActive(true);
        DeviceStatus status = DeviceStatus.instance;
        if (warningsText == null || status == null)
        {
            return;
        }

        List<string> lines = new List<string>();
        if (!status.batteryLevelGood)
        {
            lines.Add("Battery low");
        }

        if (!status.burstCountGood)
        {
            lines.Add("Scent cartridge running low");
        }

        if (!status.scentPackNameGood)
        {
            // Names the missing scents, e.g. "Missing scents: A, B", and falls back to "Unknown
            // scent pack" when that list is null or empty.
            lines.Add(status.missingScentNames != null && status.missingScentNames.Count > 0
                ? "Missing scents: " + string.Join(", ", status.missingScentNames)
                : "Unknown scent pack");
        }

        warningsText.text = string.Join("\n", lines);
    }
}
