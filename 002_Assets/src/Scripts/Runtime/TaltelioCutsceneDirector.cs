/*
 * Runs a cutscene as one coroutine. Play first cancels any running cutscene and hides the root.
 * The coroutine then shows the root, walks the beats in order and waits each beat's Seconds before
 * the next. After the last beat it clears its handle, hides the root and calls onComplete. Calling
 * StopAndHide directly also cancels playback, but onComplete is then not called.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Plays a Taltelio cutscene: shows each beat's line for its time, sends its scent cue,
/// then hides itself and reports completion.
/// </summary>
public sealed class TaltelioCutsceneDirector : MonoBehaviour
{
    [SerializeField]
    private GameObject cutsceneRoot;

    [SerializeField]
    private TMP_Text lineText;

    /// <summary>
    /// Handle of the running coroutine, or null when nothing is playing.
    /// </summary>
    private Coroutine playRoutine;

    public void Play(
        TaltelioCutsceneData cutscene,
        Action onComplete,
        Action<string, float, string, bool> onScentCue)
    {
        StopAndHide();
        playRoutine = StartCoroutine(PlayBeats(cutscene, onComplete, onScentCue));
    }

    public void StopAndHide()
    {
        if (playRoutine != null)
        {
            StopCoroutine(playRoutine);
            playRoutine = null;
        }

        if (cutsceneRoot != null)
        {
            cutsceneRoot.SetActive(false);
        }
    }

    private IEnumerator PlayBeats(
        TaltelioCutsceneData cutscene,
        Action onComplete,
        Action<string, float, string, bool> onScentCue)
    {
        if (cutsceneRoot != null)
        {
            cutsceneRoot.SetActive(true);
        }

        // A null cutscene skips the loop: the root is shown and hidden at once, and onComplete
        // still runs.
        for (int i = 0; cutscene != null && i < cutscene.Beats.Count; i++)
        {
            TaltelioCutsceneBeat beat = cutscene.Beats[i];
            if (lineText != null)
            {
                lineText.text = beat.Text;
            }

            if (!string.IsNullOrWhiteSpace(beat.ScentProfileId))
            {
                // A cue is sent only for beats with a non-blank scent profile id, passing the
                // beat's intensity.
                onScentCue?.Invoke(beat.ScentProfileId, beat.ScentIntensity, "Cutscene scent", false);
            }

            yield return new WaitForSeconds(beat.Seconds);
        }

        // Cleared first so that StopAndHide does not stop the very coroutine running this code.
        playRoutine = null;
        StopAndHide();
        onComplete?.Invoke();
    }
}
