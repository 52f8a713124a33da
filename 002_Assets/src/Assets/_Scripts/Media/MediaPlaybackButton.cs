/*
 * On each click it reads whether media is playing, raises MediaPlaybackManager's bPlay flag and
 * switches the icons to the state the click leads to.
 */
using UnityEngine;
using UnityEngine.UI;

// Play/pause button of the timeline: asks MediaPlaybackManager to toggle playback and shows play or pause.
public class MediaPlaybackButton : MonoBehaviour
{
    [SerializeField] private GameObject playIcon;
    [SerializeField] private GameObject pauseIcon;

    private void Start()
    {
        // Expects a Button on the same GameObject.
        GetComponent<Button>().onClick.AddListener(OnClicked);
    }

    private void OnClicked()
    {
        // The icon follows the state read before the click: media playing now means the click
        // pauses it, so the play icon is shown.
        bool willPlay = !Singleton<MediaPlaybackManager>.Instance.isMediaPlaying();
        Singleton<MediaPlaybackManager>.Instance.bPlay = true;
        if (willPlay)
        {
            ShowPauseUI();
        }
        else
        {
            ShowPlayUI();
        }
    }

    public void ShowPlayUI()
    {
        playIcon.SetActive(true);
        pauseIcon.SetActive(false);
    }

    public void ShowPauseUI()
    {
        playIcon.SetActive(false);
        pauseIcon.SetActive(true);
    }
}
