/*
 * Each setup stops the other source, starts its own clip, shows the OMD scene name and hands
 * StartScents a clock delegate that reads that source's time, so one coroutine loop serves both
 * players. A new setup stops the loop it last started before beginning again.
 */
using System.Collections;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Video;

// Fullscreen preview of a saved scene: plays its video or audio and sends each of its scents when its time comes.
public class FullscreenMediaPlayback : MonoBehaviour
{
    [SerializeField] private VideoPlayer videoPlayer;
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private TMP_Text titleText;

    private Coroutine scentLoop;

    public void SetupPlayingVideo(VideoClip videoClip, OMD omd)
    {
        audioSource.Stop();
        videoPlayer.clip = videoClip;
        videoPlayer.Play();
        StartScents(omd, () => (float)videoPlayer.time);
    }

    public void SetupPlayingAudio(AudioClip audioClip, OMD omd)
    {
        videoPlayer.Stop();
        audioSource.clip = audioClip;
        audioSource.Play();
        StartScents(omd, () => audioSource.time);
    }

    private void OnDisable()
    {
        videoPlayer.Stop();
        audioSource.Stop();
        scentLoop = null;
    }

    private void StartScents(OMD omd, System.Func<float> clock)
    {
        titleText.text = omd.OMDSceneName;
        if (scentLoop != null)
        {
            StopCoroutine(scentLoop);
        }

        scentLoop = StartCoroutine(PlayScents(omd, clock));
    }

    private IEnumerator PlayScents(OMD omd, System.Func<float> clock)
    {
        ScentPlaybackManager manager = Singleton<ScentPlaybackManager>.Instance;
        foreach (TimedOdor timedOdor in omd.TimedOdors)
        {
            // Entries are awaited in list order against the player's clock. With timestamps 2 and
            // 5, the second goes out when the clock reads 5, and an entry whose time has already
            // passed goes out at once.
            while (clock() < timedOdor.timeStamp)
            {
                yield return null;
            }

            manager.PlayScentPreview(timedOdor.formula, timedOdor.duration);
        }
    }
}
