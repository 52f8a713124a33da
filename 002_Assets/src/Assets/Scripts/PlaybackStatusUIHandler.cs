/*
 * Starts a device preview of a formula and shows the playing icon. After the manager's preview
 * duration it swaps back to the play icon and clears the editor's previewing flag.
 */
using System.Collections;
using SELDEREX.Data;
using UnityEngine;

// Play/"playing" icon of a scent row: previews the formula on the device, then shows play again.
public class PlaybackStatusUIHandler : MonoBehaviour
{
    [SerializeField] private GameObject playIcon;
    [SerializeField] private GameObject playingIcon;

    public void PlayScentPreview(SavedFormula formula)
    {
        ScentPlaybackManager manager = Singleton<ScentPlaybackManager>.Instance;
        // Any running playback is stopped first, so the preview does not overlap it.
        manager.StopSmellPlayback();
        manager.PlayScentPreview(formula, manager.GetPreviewDuration());
        playIcon.SetActive(false);
        playingIcon.SetActive(true);
        // The coroutine belongs to this object and stops if the object is disabled. In that case
        // the icons are not reset.
        StartCoroutine(ShowPlayIconAfter(manager.GetPreviewDuration()));
    }

    public void ShowPlayIconInSeconds()
    {
        playIcon.SetActive(true);
        playingIcon.SetActive(false);
        Singleton<EditableScentManager>.Instance.isPreviewingScent = false;
    }

    private IEnumerator ShowPlayIconAfter(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        ShowPlayIconInSeconds();
    }
}
