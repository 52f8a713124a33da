using SELDEREX.Data;
using UnityEngine;
using UnityEngine.UI;

// The play button of a scent editor channel row: previews that channel alone at its slider's intensity.
public class TubePreviewButton : MonoBehaviour
{
    public int channelIndex;

    private void Start()
    {
        GetComponent<Button>().onClick.AddListener(Preview);
    }

    private void Preview()
    {
        EditableScentManager editor = Singleton<EditableScentManager>.Instance;
        editor.PrepareSliderAndInputs();
        ScentPlaybackManager manager = Singleton<ScentPlaybackManager>.Instance;
        manager.PlayOdorPreview(editor._savedFormula, manager.GetPreviewDuration(), channelIndex);
    }
}
