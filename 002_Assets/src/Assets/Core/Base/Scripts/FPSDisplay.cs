/*
 * Shows a smoothed frame rate in a TextMeshPro label each frame, optionally with the frame time in
 * milliseconds, and enabling or disabling the component shows or hides the label's object with it.
 */
using UnityEngine;
using TMPro;

public class FPSDisplay : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI fpsText;
    [SerializeField] private bool showMilleseconds;

    private float deltaTime;
    private float msec;
    private float fps;

    private const string MS_FPS_FORMAT = "{0:0.0} ms ({1:0.} fps)";
    private const string FPS_ONLY_FORMAT = "{0:0.} fps";

    private void OnEnable()
    {
        if (fpsText != null)
        {
            fpsText.gameObject.SetActive(true);
        }
    }

    private void OnDisable()
    {
        if (fpsText != null)
        {
            fpsText.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        CalculateFPS();
        UpdateText();
    }

    private void CalculateFPS()
    {
        // Exponential moving average over unscaled time, so Time.timeScale has no effect: from
        // 0.020 s, a 0.030 s frame moves it to 0.021 s, shown as 21.0 ms (48 fps).
        deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;
        msec = deltaTime * 1000.0f;
        fps = 1.0f / deltaTime;
    }

    private void UpdateText()
    {
        if (fpsText != null)
        {
            fpsText.text = GetFormattedFPS(fps, msec);
        }
    }

    private string GetFormattedFPS(float fps, float msec)
    {
        if (showMilleseconds)
        {
            return string.Format(MS_FPS_FORMAT, msec, fps);
        }
        return string.Format(FPS_ONLY_FORMAT, fps);
    }
}
