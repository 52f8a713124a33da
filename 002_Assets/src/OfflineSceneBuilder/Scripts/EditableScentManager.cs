/*
 * Drives the custom scent editor. Slider values from 0 to 100 become intensities from 0 to 255 in
 * the shared _savedFormula. Save either stores that formula as a new library scent or writes it
 * over the scent it was loaded from, and Preview plays it without saving. On every BLE connection
 * SetSliderNames zeroes the sliders, caches each slider's name text and fill image and requests
 * channel data, and OnScentNameReceived fills in names and colors and mirrors them into
 * DeviceStatus.channelData. EditExistingScent loads a formula back into the sliders and reorders
 * their rows, and once three sliders are above zero the rest are locked.
 */
using System;
using System.Collections.Generic;
using MPUIKIT;
using SELDEREX;
using SELDEREX.API;
using SELDEREX.Data;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Serialization;


public class EditableScentManager : Singleton<EditableScentManager>
{
    [SerializeField] private Button previewButton; // Button to trigger scent preview
    [SerializeField] private Button saveButton; // Button to trigger scent save
    [SerializeField] private Button backButton; // Button to backout of scent editor
    [SerializeField] private Button zeroButton; // Button to zero all sliders

    /// <summary>
    /// The array order matters: EditExistingScent sorts it by each ScentSliderElement's OrderIndex,
    /// and PrepareSliderAndInputs refills it from scentSlidersParent in hierarchy order.
    /// </summary>
    [SerializeField] private Slider[] scentSliders; // Reference for custom scent sliders to include in formula list
    [SerializeField] private TMP_InputField _inputField;
    /// <summary>
    /// Rebuilt by SetSliderNames and written by channel index in OnScentNameReceived, so slot n
    /// must hold the name text for channel n.
    /// </summary>
    [SerializeField] private TMP_Text[] scentSlidersNameText;
    [SerializeField] private MPImageBasic[] scentSlidersColor;
    public Color[] colors = { Color.green };
    public Color[] textColors = { Color.green };
    public GameObject scentSlidersParent;

    /// <summary>
    /// Selects the overwrite path in SaveScent; OverwriteExistingScent and ResetScentEditor both
    /// set it back to false.
    /// </summary>
    public bool isEditingExistingScent;
    public bool isPreviewingScent;
    /// <summary>
    /// Working formula read by save, overwrite and preview; PrepareSliderAndInputs clears its
    /// formulaDataList, so the list must exist first, which ResetScentEditor ensures after each
    /// save.
    /// </summary>
    public SavedFormula _savedFormula;
    
    public OdorAsset[] OdorAssetsTest;


    /// <summary>
    /// Cache the name text and fill image of each scent slider
    /// </summary>
    public void SetSliderNames()
    {
        // Initialize the text UI element
        scentSlidersNameText = new TMP_Text[scentSliders.Length];
        // Reallocating both arrays drops any references cached by an earlier connection.
        scentSlidersColor = new MPImageBasic[scentSliders.Length];
        
        // Two counters, so a slider lacking its name text does not shift the fill-image slots, and
        // vice versa; each array is packed, so a missing child leaves null slots at the end.
        int sliderIndex = 0;
        int sliderIndex2 = 0;
        foreach (Slider scentSlider in scentSliders)
        {
            var sliderComponent = scentSlider;
            Slider slider = sliderComponent.GetComponent<Slider>();
            // Every reconnection zeroes the sliders, and each value that changes fires that
            // slider's onValueChanged.
            slider.value = 0;
            string nameToFind = "Tube Name Text";
            Transform childTransform = sliderComponent.transform.Find(nameToFind);
            GameObject tubeNameGameObject = null;
            if (childTransform != null)
            {
                tubeNameGameObject = childTransform.gameObject;
                if (tubeNameGameObject != null)
                {
                    scentSlidersNameText[sliderIndex] = tubeNameGameObject.GetComponent<TMP_Text>();
                    // Channel data is requested with the same index the name text was just stored
                    // at, so the two line up only while no earlier slider was skipped.
                    DeviceStatus.instance.GetChannelData(sliderIndex);
                    sliderIndex++;
                }
                else
                    Debug.LogWarning("Tube Name Text GameObject not found in the hierarchy.");
            }
            else
                Debug.LogWarning("Tube Name Text GameObject not found in the hierarchy.");

            Transform fillChildTransform = sliderComponent.transform.Find("Fill Area").Find("Fill");
            GameObject fillChildGameObject = null;
            if (fillChildTransform != null)
            {
                fillChildGameObject = fillChildTransform.gameObject;
                if (fillChildGameObject != null)
                {
                    scentSlidersColor[sliderIndex2] = fillChildGameObject.GetComponent<MPImageBasic>();
                    sliderIndex2++;
                }
                else
                    Debug.LogWarning("Fill GameObject not found in the hierarchy.");
            }
            else
                Debug.LogWarning("Fill GameObject not found in the hierarchy.");
        }
    }
    
    /// <summary>
    /// Writes the received name onto the slider at channelIndex and takes the fill color from
    /// DeviceStatus when that channel already has data. It then stores the name in channelData,
    /// either by appending a new TubeData or by renaming the existing entry.
    /// </summary>
    void OnScentNameReceived(string scentName, int channelIndex)
    {
        scentSlidersNameText[channelIndex].text = scentName;
        if (channelIndex < DeviceStatus.instance.channelData.Count)
            scentSlidersColor[channelIndex].color = DeviceStatus.instance.channelData[channelIndex].color;
        if (DeviceStatus.instance.channelData.Count <= channelIndex)
        {
            // Add places the entry at index Count, so it matches channelIndex only when
            // channelIndex equals Count; with Count 2 and channelIndex 4 it lands at index 2.
            TubeData data1 = new TubeData();
            data1.name = scentName;
            DeviceStatus.instance.channelData.Add(data1);
        }
        else
        {
            // The entry is read, renamed and assigned back into the list.
            TubeData data1 = DeviceStatus.instance.channelData[channelIndex];
            data1.name = scentName;
            DeviceStatus.instance.channelData[channelIndex] = data1;
        } 
    }
    // Start is called before the first frame update
    void Start()
    {
        SELDEREXMessage.OnScentNameReceived.AddListener(OnScentNameReceived);

        // Allocated here as well so the array exists before the first BLE connection;
        // SetSliderNames replaces it.
        scentSlidersNameText = new TMP_Text[scentSliders.Length];
        
        foreach (var scentSlider in scentSliders)
        {
            // Refreshes each element's OrderIndex, which EditExistingScent later sorts the sliders
            // by.
            scentSlider.GetComponent<ScentSliderElement>().UpdateOrderIndex();
        }
        
        // SetSliderNames runs on every BLE connection, not just the first one.
        ConnectionManager.instance.OnBLEConnected.AddListener(SetSliderNames);
    }
    
    /// <summary>
    /// Listeners added here are removed in OnDisable, so enabling the editor again does not
    /// register them twice.
    /// </summary>
    void OnEnable()
    {
        saveButton.onClick.AddListener(SaveScent);
        backButton.onClick.AddListener(ResetScentEditor);
        previewButton.onClick.AddListener(PreviewScentFormula);
        zeroButton.onClick.AddListener(ZeroSliders);
        foreach (var slider in scentSliders)
        {
            slider.onValueChanged.AddListener(OnAnySliderChanged);
        }
        // Applies the three-slider lock to whatever values the sliders hold when the editor is
        // enabled.
        UpdateSliderInteractivity();
    }
    


    void OnDisable()
    {
        saveButton.onClick.RemoveListener(SaveScent);
        backButton.onClick.RemoveListener(ResetScentEditor);
        previewButton.onClick.RemoveListener(PreviewScentFormula);
        zeroButton.onClick.RemoveListener(ZeroSliders);
        foreach (var slider in scentSliders)
        {
            slider.onValueChanged.RemoveListener(OnAnySliderChanged);
        }
    }
    
    void SaveScent()
    {
        if (isEditingExistingScent)
        {
            OverwriteExistingScent();
            return;
        }

        SaveNewScentToLibrary();
    }

    /// <summary>
    /// Handles the back button and is also the last step of both save paths; the fresh SavedFormula
    /// gets an empty list so the next PrepareSliderAndInputs has a list to clear.
    /// </summary>
    void ResetScentEditor()
    {
        _inputField.text = String.Empty;
        isEditingExistingScent = false;
        ClearSliders();
        _savedFormula = new SavedFormula();
        _savedFormula.formulaDataList = new List<FormulaData>();
    }

    /// <summary>
    /// Zeroing fires onValueChanged for each slider whose value changes, so the lock is recomputed
    /// while the editor is enabled.
    /// </summary>
    public void ClearSliders()
    {
        foreach (var slider in scentSliders)
            slider.value = 0;
    }

    /// <summary>
    /// Loads a saved formula. The sliders are zeroed first so odors absent from the formula stay at
    /// 0, and the playback manager's send rate and burst fields are filled from the formula. Then
    /// each core odor found in formulaDataList sets its slider, row position and note.
    /// </summary>
    public void EditExistingScent(SavedFormula savedFormula)
    {
        ClearSliders();
        _savedFormula = savedFormula;
        _inputField.text = savedFormula.name;
        //input fields
        ScentPlaybackManager.Instance.BurstUpdateInterval = _savedFormula.SendRateInternal;
        ScentPlaybackManager.Instance.SendRateInput.text = _savedFormula.SendRateInternal.ToString();
        ScentPlaybackManager.Instance.PlayBurstInputField.text = _savedFormula.BurstCountInternal.ToString();
        // The loop below pairs scentSliders[i] with coreOdorAssets[i], so the sliders are first
        // put in OrderIndex order.
        Array.Sort(scentSliders, delegate(Slider x, Slider y)
        {
            int orderIndexX = x.GetComponent<ScentSliderElement>().OrderIndex;
            int orderIndexY = y.GetComponent<ScentSliderElement>().OrderIndex;
            return orderIndexX.CompareTo(orderIndexY);
        });

        for (int i = 0; i < ScentPlaybackManager.Instance.coreOdorAssets.Length; i++)
        {
            for (int j = 0; j < savedFormula.formulaDataList.Count; j++)
            {
                // For each match the slider's parent row moves to sibling position j, so rows
                // follow the formula's list order, and the slider takes that entry's intensity and
                // notes.
                if (savedFormula.formulaDataList[j].odor == ScentPlaybackManager.Instance.coreOdorAssets[i].odorName)
                {
                    //set the slider positions
                    scentSliders[i].transform.parent.transform.SetSiblingIndex(j);
                    // Intensity 0–255 maps back to 0–100: 255 gives 100 and 128 gives about 50.2.
                    var sliderValue = _savedFormula.formulaDataList[j].intensity / 255f * 100f;
                    int tempIndex = i;
                    scentSliders[tempIndex].value = sliderValue;
                    scentSliders[tempIndex].gameObject.GetComponent<ScentSliderElement>().ChannelNoteInput.text = savedFormula.formulaDataList[j].notes;
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds formulaDataList from the sliders. When scentSlidersParent is set, the array is
    /// first refreshed in hierarchy order, which reflects the row reordering done in
    /// EditExistingScent. The list is then cleared, and one entry per slider is appended with its
    /// intensity, note and odor name.
    /// </summary>
    public void PrepareSliderAndInputs()
    {
        if (scentSlidersParent != null)
        {
            Slider[] componentsInChildren = scentSlidersParent.GetComponentsInChildren<Slider>();
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                // Only the first componentsInChildren.Length slots are replaced, and scentSliders
                // must be at least that long.
                scentSliders[i] = componentsInChildren[i];
            }
        }

        //reset the formulaDataList's contents
        _savedFormula.formulaDataList.Clear();
        for (int i = 0; i < scentSliders.Length; i++)
        {
            // Converts 0–100 to 0–255, rounding down: 50 gives floor(127.5) = 127 and 100 gives
            // 255.
            int intensity = Mathf.FloorToInt((scentSliders[i].value * 255) / 100);
            
            string _notes = scentSliders[i].gameObject.GetComponent<ScentSliderElement>().ChannelNoteInput.text;
            
            Debug.Log(intensity);
            if (!ScentPlaybackManager.Instance)
            {
                Debug.Log("Attempted to save formulas with no reference to " +
                          "a ScentPlaybackManager in scene");
            }

            // The odor comes from the row's TubePreviewButton channel index, not from the slider's
            // array position; this local hides the previewButton field.
            var previewButton =scentSliders[i].transform.parent
                .GetComponentInChildren<TubePreviewButton>();

            var cachedData = new FormulaData(
                ScentPlaybackManager.Instance.coreOdorAssets[
                    previewButton.channelIndex].odorName, intensity);

            cachedData.notes = _notes;
            _savedFormula.formulaDataList.Add(cachedData);
        }
    }

    /// <summary>
    /// Pushes formula entry i onto slider i by array position, on the same 0–255 to 0–100 scale as
    /// EditExistingScent.
    /// </summary>
    void SetSliderValuesFromBytes()
    {
        for (int i = 0; i < _savedFormula.formulaDataList.Count; i++)
        {
            var sliderValue = _savedFormula.formulaDataList[i].intensity / 255f * 100f;
            int tempIndex = i;
            scentSliders[tempIndex].value = sliderValue;
        }
    }

    /// <summary>
    /// Name, send rate and burst count are copied before the name check, so an empty name returns
    /// before the sliders are read and without saving or resetting the editor.
    /// </summary>
    public void SaveNewScentToLibrary()
    {
        _savedFormula.cartridgeName = DeviceStatus.instance.scentPackName;
        _savedFormula.name  = _inputField.text;
        _savedFormula.SendRateInternal = ScentPlaybackManager.Instance.BurstUpdateInterval;
        int burstCount;
        bool parseSuccess = int.TryParse(ScentPlaybackManager.Instance.PlayBurstInputField.text, out burstCount);
        // A burst field that does not parse, such as empty text, falls back to 1.
        _savedFormula.BurstCountInternal = parseSuccess ? burstCount : 1;
        if(string.IsNullOrEmpty(_savedFormula.name))
        { Debug.Log("No scene name given"); return;}
        
        // Set the savedFormula values
        PrepareSliderAndInputs();
        
        // The formula is added to the library, the library is written to JSON, the UI list gains
        // the scent and analytics records it, and only after all of that does ResetScentEditor
        // replace _savedFormula.
        Singleton<SavedDataManager>.Instance.SaveScentToUserLibrary(_savedFormula);
        Singleton<SavedDataManager>.Instance.SaveJsonData();
        Singleton<UIManager>.Instance.AddNewUserScent();
        
        DataAnalyticsEvents.RecordCustomScentCreated(_savedFormula);
        ResetScentEditor();
    }

    public void OverwriteExistingScent()
    {
        // Looked up by the name held before the rename below, so a renamed scent still replaces
        // its old entry.
        var overwriteScentIndex = Singleton<SavedDataManager>.Instance.GetScentIndexByName(_savedFormula.name);
        
        // Update saved formula's name if it changed
        if (_inputField != null && _savedFormula.name != _inputField.text)
        {
            Debug.Log("new scent name detected");
            _savedFormula.name = _inputField.text;
        }
        //send rate settings
        _savedFormula.SendRateInternal = ScentPlaybackManager.Instance.BurstUpdateInterval;
        int burstCount = 1;
        bool parseSuccess = int.TryParse(ScentPlaybackManager.Instance.PlayBurstInputField.text, out burstCount);
        // Same fallback to 1 as in SaveNewScentToLibrary when the burst text does not parse.
        _savedFormula.BurstCountInternal = parseSuccess ? burstCount : 1;
        
        // Set the savedFormula values
        PrepareSliderAndInputs();
        
        // Replace the formula in the current session with the current values
        Singleton<SavedDataManager>.Instance.ReplaceOdorAtIndex(_savedFormula, overwriteScentIndex);
        Singleton<SavedDataManager>.Instance.SaveJsonData();
        
        isEditingExistingScent = false;
        Singleton<UIManager>.Instance.UpdateExistingScent(overwriteScentIndex);
        ResetScentEditor();
    }

    /// <summary>
    /// Builds the formula from the current sliders, stops any playback in progress, then plays the
    /// formula for the manager's preview duration without saving it.
    /// </summary>
    void PreviewScentFormula()
    {
        // Set the savedFormula values
        PrepareSliderAndInputs();
        ScentPlaybackManager.Instance.StopSmellPlayback();
        ScentPlaybackManager.Instance.PlayScentPreview(_savedFormula, 
            ScentPlaybackManager.Instance.GetPreviewDuration());
    }

    public Slider[] GetSliders()
    {
        return scentSliders;
    }
    
    private void OnAnySliderChanged(float newValue)
    {
        UpdateSliderInteractivity();
    }
    
    private void ZeroSliders()
    {
        ClearSliders();
        UpdateSliderInteractivity();
    }

    /// <summary>
    /// With three or more sliders above zero, only those stay interactable, so no fourth odor can
    /// be added. Values 20, 0, 40, 10 lock the zero slider, and dragging any active slider back to
    /// 0 unlocks all of them.
    /// </summary>
    private void UpdateSliderInteractivity()
    {
        int positiveSliderCount = System.Linq.Enumerable.Count(scentSliders, s => s.value > 0);

        if (positiveSliderCount >= 3)
        {
            foreach (var slider in scentSliders)
            {
                slider.interactable = slider.value > 0;
            }
        }
        else
        {
            foreach (var slider in scentSliders)
            {
                slider.interactable = true;
            }
        }
    }
}
