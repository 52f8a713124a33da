using UnityEngine;
using UnityEngine.UI;

public class FirmwareLoadingCircle : MonoBehaviour
{
  [SerializeField]
  private Image circle;  // Assign the UI Image in the inspector

  private float totalTime = 5f; // Total time to fill the circle
  private float elapsedTime = 0f;

  private bool isRunning = false;

  /// <summary>
  /// Restarts the fill from empty. The circle fills over totalTime seconds, so after 2.5 s the
  /// fillAmount is 0.5.
  /// </summary>
  public void Init()
  {
    elapsedTime = 0f;
    isRunning = true;
  }

    public void Stop()
  {
    // Stop freezes the fill at its current amount and does not reset it.
    isRunning = false;
  }

  void Update()
  {
    if (isRunning)
    {
      elapsedTime += Time.deltaTime;
      float progress = elapsedTime / totalTime;

      // Cap it at 1 (100% filled)
      if (progress > 1f)
      {
        progress = 1f;
      }

      // Update the fill amount
      circle.fillAmount = progress;
    }

  }
}
