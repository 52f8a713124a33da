using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using TMPro;

/// <summary>
/// Runtime-built scent grid. Attach this script to a GameObject that has a RectTransform.
/// It will create one button per channel, tinted by DeviceStatus channel colors.
/// Pressing a button raises OnScentButtonPressed and plays that channel's scent.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class ScentChannelGridUI : MonoBehaviour
{
    [Header("Layout")]
    [Min(1)] public int columns = 4;
    public Vector2 spacing = new Vector2(8f, 8f);
    public RectOffset padding;
    [Tooltip("Multiply the spacing by this factor at runtime.")]
    public float spacingMultiplier = 5f;
    [Tooltip("Extra top padding to push first row down")] public int extraTopPadding = 36;
    public bool autoCreateEventSystem = true;

    [Header("Visuals")]
    public Color defaultButtonColor = new Color(0.25f, 0.25f, 0.25f, 1f);
    public Color defaultLabelColor = Color.white;
    [Range(12, 64)] public int indexLabelFontSize = 16;
    [Range(12, 96)] public int nameFontSize = 36;
    [Tooltip("Multiply the name font size by this factor at runtime.")]
    public float nameFontScale = 1.0f;
    [Tooltip("Height in pixels reserved for the scent name above the button.")]
    public float channelNameHeight = 48f;
    [Tooltip("Multiply the reserved name band height by this factor at runtime.")]
    public float channelNameHeightScale = 1f;
    public Color buttonHighlightColor = new Color(1f, 1f, 1f, 0.15f);
    public Color buttonPressedColor = new Color(1f, 1f, 1f, 0.25f);
    public Color outlineColor = new Color(1f, 1f, 1f, 0.6f);
    public Vector2 outlineDistance = new Vector2(2f, -2f);

    [Header("Global Intensity")]
    [Tooltip("Prefab for the global intensity slider (use 'Scent Slider - 1').")]
    public GameObject globalIntensitySliderPrefab;
    [Tooltip("Footer height reserved for the global slider (pixels).")]
    public float footerHeight = 120f;
    [Tooltip("Local anchored Y position for the footer slider (from bottom).")]
    public float footerPosY = 800f;
    public string globalLabelText = "Global Intensity";

    // External factor the caller can use when triggering intensities (0..1)
    private float _globalIntensity01 = 1f;
    
    [Header("Exit")]
    public bool addExitButton = true;
    public string exitButtonText = "Exit";
    public Vector2 exitButtonSize = new Vector2(160f, 64f);
    [Tooltip("Offset from top-right corner (x to left, y down)")]
    public Vector2 exitButtonOffset = new Vector2(20f, 20f);
    public GameObject exitTarget;

    [Header("Events")]
    public IntEvent OnScentButtonPressed = new IntEvent();

    // Internal refs
    private GridLayoutGroup _grid;
    private RectTransform _rt;
    private RectTransform _footerRT;
    private Slider _footerSlider;
    private RectTransform _exitRT;
    private Button _exitButton;
    private bool _builtUI = false;
    private bool _initializedThisEnable = false;

    // Per-channel widget refs for fast updates
    private List<Button> _buttons = new List<Button>(16);
    private List<Image> _buttonImages = new List<Image>(16);
    private List<Text>  _indexLabels  = new List<Text>(16);
    private List<Text>  _nameLabels   = new List<Text>(16);

    // Editor-time defaults
    private void Reset()
    {
        EnsurePaddingInitialized();
    }

    private void EnsurePaddingInitialized()
    {
        if (padding == null)
        {
            padding = new RectOffset(12, 12, 12, 12);
        }
    }

    private void Awake()
    {
        EnsurePaddingInitialized();
        _rt = GetComponent<RectTransform>();
        EnsureEventSystem();
        EnsureGridLayout();

        // Ensure collections exist, but don't build any child objects yet.
        if (_buttons == null)         _buttons = new List<Button>(16);
        if (_buttonImages == null)    _buttonImages = new List<Image>(16);
        if (_indexLabels == null)     _indexLabels = new List<Text>(16);
        if (_nameLabels == null)      _nameLabels = new List<Text>(16);
    }

    private void OnEnable()
    {
        // Subscribe to channel color changes
        DeviceStatus.OnChannelColorChanged += HandleChannelColorChanged;
        // Subscribe to live name updates from cartridge detection
        SELDEREX.API.SELDEREXMessage.OnScentNameReceived.AddListener(HandleScentNameReceived);
        // Build/attach children now that the panel is visible
        InitializeOnShow();
    }

    private void OnDisable()
    {
        DeviceStatus.OnChannelColorChanged -= HandleChannelColorChanged;
        SELDEREX.API.SELDEREXMessage.OnScentNameReceived.RemoveListener(HandleScentNameReceived);

        // Allow re-initialization on next show
        _initializedThisEnable = false;
    }

    private void Start()
    {
    }

#if UNITY_EDITOR
    private void OnValidate()
    {
        // Recompute layout at edit time
        if (_grid != null && _rt != null)
        {
            RecalculateCellSize();
        }
    }
#endif

    private void OnRectTransformDimensionsChange()
    {
        RecalculateCellSize();
    }

    private void EnsureEventSystem()
    {
        if (!autoCreateEventSystem) return;

        var existing = FindObjectOfType<EventSystem>();
        if (existing != null) return;

        GameObject es = new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
        es.transform.SetParent(transform.root, false);
    }

    private void EnsureGridLayout()
    {
        EnsurePaddingInitialized();
        _grid = GetComponent<GridLayoutGroup>();
        if (_grid == null)
        {
            _grid = gameObject.AddComponent<GridLayoutGroup>();
        }

        _grid.childAlignment = TextAnchor.UpperCenter;
        _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        _grid.constraintCount = Mathf.Max(1, columns);
        _grid.spacing = spacing * spacingMultiplier;
        // Add extra top padding and reserve footer space at the bottom for the global slider
        RectOffset expanded = new RectOffset(
            padding.left,
            padding.right,
            padding.top + extraTopPadding,
            padding.bottom + Mathf.RoundToInt(_GetFooterPad())
        );
        _grid.padding = expanded;
    }

    private void BuildTiles()
    {
        int count = 0;
        if (DeviceStatus.instance != null && DeviceStatus.instance.channelData != null)
        {
            count = DeviceStatus.instance.channelData.Count;
        }
        // destroy existing tiles (except footer)
        for (int i = transform.childCount - 1; i >= 0; i--)
        {
            var go = transform.GetChild(i).gameObject;
            var le = go.GetComponent<LayoutElement>();
            if (le != null && le.ignoreLayout) continue; // skip footer panel
            if (Application.isPlaying) Destroy(go);
            else DestroyImmediate(go);
        }

        _buttons = new List<Button>(count);
        _buttonImages = new List<Image>(count);
        _indexLabels = new List<Text>(count);
        _nameLabels = new List<Text>(count);

        // create one tile per channel
        for (int i = 0; i < count; i++)
        {
            CreateTile(i);
        }

        _builtUI = true;
    }

    private void CreateTile(int index)
    {
        // Parent container with two children: Name band (advance) then Button below at bottom
        GameObject container = new GameObject($"Scent Tile {index + 1}", typeof(RectTransform));
        RectTransform containerRT = container.GetComponent<RectTransform>();
        containerRT.SetParent(transform, false);
        containerRT.anchorMin = new Vector2(0f, 1f);
        containerRT.anchorMax = new Vector2(0f, 1f);
        containerRT.pivot = new Vector2(0.5f, 0.5f);

        // Create the Button as a child of container, stretched to bottom area
        GameObject go = new GameObject("Button", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(Outline));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.SetParent(container.transform, false);
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.offsetMin = new Vector2(0f, 0f);
        rt.offsetMax = new Vector2(0f, 0f);

        Image img = go.GetComponent<Image>();
        Color col = defaultButtonColor;
        if (DeviceStatus.instance != null && DeviceStatus.instance.channelData != null && DeviceStatus.instance.channelData.Count > index)
        {
            col = DeviceStatus.instance.channelData[index].color;
        }
        img.color = col;

        Outline outline = go.GetComponent<Outline>();
        outline.effectColor = outlineColor;
        outline.effectDistance = outlineDistance;

        Button btn = go.GetComponent<Button>();
        int capturedIndex = index;
        btn.onClick.AddListener(() => OnButtonClicked(capturedIndex));

        var colors = btn.colors;
        colors.normalColor = col;
        colors.highlightedColor = LerpTowards(col, Color.white, 0.15f);
        colors.pressedColor = LerpTowards(col, Color.white, 0.25f);
        colors.selectedColor = colors.highlightedColor;
        colors.colorMultiplier = 1f;
        btn.colors = colors;

        // Optional: add a label with the index
        GameObject labelGO = new GameObject("Index", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        RectTransform labelRT = labelGO.GetComponent<RectTransform>();
        labelRT.SetParent(go.transform, false);
        labelRT.anchorMin = new Vector2(1f, 0f);
        labelRT.anchorMax = new Vector2(1f, 0f);
        labelRT.pivot = new Vector2(1f, 0f);
        labelRT.offsetMin = new Vector2(-6f, 6f);
        labelRT.offsetMax = new Vector2(-6f, 6f);

        Text label = labelGO.GetComponent<Text>();
        label.text = (index + 1).ToString();
        label.alignment = TextAnchor.LowerRight;
        label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        label.fontSize = indexLabelFontSize;
        label.color = defaultLabelColor;
        label.raycastTarget = false;

        _buttons.Add(btn);
        _buttonImages.Add(img);
        _indexLabels.Add(label);

        // Create the Name band above the button
        GameObject nameGO = new GameObject("Name", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        RectTransform nameRT = nameGO.GetComponent<RectTransform>();
        nameRT.SetParent(container.transform, false);
        // Anchor top across full width with fixed height band
        nameRT.anchorMin = new Vector2(0f, 1f);
        nameRT.anchorMax = new Vector2(1f, 1f);
        nameRT.pivot = new Vector2(0.5f, 1f);
        float bandH = channelNameHeight * channelNameHeightScale;
        nameRT.offsetMin = new Vector2(6f, -bandH);
        nameRT.offsetMax = new Vector2(-6f, 0f);

        Text nameTxt = nameGO.GetComponent<Text>();
        nameTxt.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        nameTxt.text = GetChannelDisplayName(index);
        nameTxt.alignment = TextAnchor.LowerCenter;
        int finalPx = Mathf.RoundToInt(nameFontSize * nameFontScale);
        nameTxt.fontSize = finalPx;
        nameTxt.resizeTextForBestFit = false;
        nameTxt.color = defaultLabelColor;
        nameTxt.raycastTarget = false;
        nameTxt.supportRichText = false;
        nameTxt.horizontalOverflow = HorizontalWrapMode.Wrap;
        nameTxt.verticalOverflow = VerticalWrapMode.Overflow;

        _nameLabels.Add(nameTxt);
    }

    /// <summary>
    /// Ensures the UI is built and layout is sized once the panel becomes visible.
    /// Safe to call multiple times; it only performs heavy rebuilds when needed.
    /// </summary>
    public void InitializeOnShow()
    {
        if (_initializedThisEnable) return;

        // Cache RT if not already
        if (_rt == null) _rt = GetComponent<RectTransform>();

        // Ensure grid component exists and settings applied
        if (_grid == null)
        {
            EnsureGridLayout();
        }

        EnsureFooter();
        EnsureExitButton();

        // Build tiles now that the panel is active/visible
        BuildTiles();

        // Size cells to fit parent and refresh visuals from data
        RecalculateCellSize();
        ApplyAllFromChannelData();

        _initializedThisEnable = true;
    }

    private void RecalculateCellSize()
    {
        if (_grid == null || _rt == null)
        {
            return;
        }

        // Recompute padding each time, in case footer height changed
        _grid.constraintCount = Mathf.Max(1, columns);
        _grid.spacing = spacing * spacingMultiplier;
        RectOffset expanded = new RectOffset(
            padding.left,
            padding.right,
            padding.top + extraTopPadding,
            padding.bottom + Mathf.RoundToInt(_GetFooterPad())
        );
        _grid.padding = expanded;

        int children = _buttons != null ? _buttons.Count : 0;
        int rows = Mathf.CeilToInt((float)(Mathf.Max(1, children)) / Mathf.Max(1, columns));

        float totalWidth = _rt.rect.width - expanded.left - expanded.right - (_grid.spacing.x * (columns - 1));
        float totalHeight = _rt.rect.height - expanded.top - expanded.bottom - (_grid.spacing.y * (rows - 1));

        if (totalWidth <= 0f || totalHeight <= 0f)
        {
            return;
        }

        float baseCellWidth = totalWidth / columns;
        float baseCellHeight = totalHeight / rows;
        // Keep squares for buttons and reserve extra height for name band
        float squareSize = baseCellWidth;
        float nameHeight = channelNameHeight * channelNameHeightScale;
        float buttonHeight = baseCellHeight - nameHeight;
        float finalSize = Mathf.Floor(Mathf.Max(0f, Mathf.Min(squareSize, buttonHeight)));
        _grid.cellSize = new Vector2(finalSize, finalSize + nameHeight); // total includes band

        // After changing cell size, adjust child offsets so button sits at bottom
        for (int i = 0; i < transform.childCount; i++)
        {
            var container = transform.GetChild(i) as RectTransform;
            if (container == null) continue;
            // Name is top band; Button is bottom area
            var nameRT = container.Find("Name") as RectTransform;
            if (nameRT != null)
            {
                float nh = channelNameHeight * channelNameHeightScale;
                nameRT.offsetMin = new Vector2(6f, -nh);
                nameRT.offsetMax = new Vector2(-6f, 0f);
            }
            var btnRT = container.Find("Button") as RectTransform;
            if (btnRT != null)
            {
                btnRT.offsetMin = new Vector2(0f, 0f);
                btnRT.offsetMax = new Vector2(0f, finalSize);
            }
        }
    }

    #region Events
    private void HandleChannelColorChanged(int channel, Color color)
    {
        if (channel < 0 || channel >= _buttonImages.Count) return;
        _buttonImages[channel].color = color;
        _indexLabels[channel].color = GetContrastingTextColor(color);
        var btn = _buttons[channel];
        var colors = btn.colors;
        colors.normalColor = color;
        colors.highlightedColor = LerpTowards(color, Color.white, 0.15f);
        colors.pressedColor = LerpTowards(color, Color.white, 0.25f);
        colors.selectedColor = colors.highlightedColor;
        btn.colors = colors;
    }

    private void HandleScentNameReceived(string scentName, int channelIndex)
    {
        if (channelIndex < 0 || channelIndex >= _nameLabels.Count) return;
        // If user has not provided a display name, prefer the cartridge/healthEncoded name.
        var existing = GetChannelNameFromChannelData(channelIndex);
        if (string.IsNullOrEmpty(existing))
        {
            _nameLabels[channelIndex].text = scentName;
        }
    }

    #endregion

    #region Helpers
    private static Color GetContrastingTextColor(Color bg)
    {
        // Simple luminance-based contrast
        float luminance = 0.299f * bg.r + 0.587f * bg.g + 0.114f * bg.b;
        return luminance > 0.6f ? Color.black : Color.white;
    }

    private void OnButtonClicked(int channel)
    {
        OnScentButtonPressed?.Invoke(channel);

        var manager = FindObjectOfType<ScentPlaybackManager>();
        if (manager != null && manager.coreOdorAssets != null && channel >= 0 && channel < manager.coreOdorAssets.Length && manager.coreOdorAssets[channel] != null)
        {
            var odorAsset = manager.coreOdorAssets[channel];
            if (SELDEREX.ConnectionManager.instance != null)
            {
                // Map global intensity (0..1) to 0..255 byte. Higher scent options are intended for sparingly, brief use.
                // Use the parameterized API so ConnectionManager doesn't read back the asset's internal uIntensity.
                float byteVal = Mathf.Clamp(Mathf.RoundToInt(_globalIntensity01 * 255f), 0, 255);
                SELDEREX.ConnectionManager.instance.PlayOdor(odorAsset, byteVal);
            }
            else
            {
                Debug.LogWarning("[ScentChannelGridUI] ConnectionManager not found. Cannot play scent.");
            }
        }
        else
        {
            Debug.LogWarning("[ScentChannelGridUI] coreOdorAssets not found or not initialized. Button press will not play a scent.");
        }
    }

    // Refresh colors and display names of all tiles from channel data
    private void ApplyAllFromChannelData()
    {
        if (DeviceStatus.instance == null || DeviceStatus.instance.channelData == null) return;
        int count = Mathf.Min(DeviceStatus.instance.channelData.Count, _buttonImages.Count);
        for (int i = 0; i < count; i++)
        {
            Color col = DeviceStatus.instance.channelData[i].color;
            _buttonImages[i].color = col;
            _indexLabels[i].color = GetContrastingTextColor(col);
            var btn = _buttons[i];
            var colors = btn.colors;
            colors.normalColor = col;
            colors.highlightedColor = LerpTowards(col, Color.white, 0.15f);
            colors.pressedColor = LerpTowards(col, Color.white, 0.25f);
            colors.selectedColor = colors.highlightedColor;
            btn.colors = colors;
            // Name label priority: healthEncoded/current name first; else channel name; else default
            if (i < _nameLabels.Count)
            {
                _nameLabels[i].text = GetChannelDisplayName(i);
            }
        }
    }

    private string GetChannelNameFromChannelData(int index)
    {
        if (DeviceStatus.instance != null && DeviceStatus.instance.channelData != null && DeviceStatus.instance.channelData.Count > index)
        {
            return DeviceStatus.instance.channelData[index].name;
        }
        return String.Empty;
    }

    private string GetChannelDisplayName(int index)
    {
        // Prefer live values from the maintained manager (healthEncoded/current odor assets)
        var manager = FindObjectOfType<ScentPlaybackManager>();
        if (manager != null && manager.coreOdorAssets != null && index >= 0 && index < manager.coreOdorAssets.Length)
        {
            var asset = manager.coreOdorAssets[index];
            if (asset != null && !string.IsNullOrEmpty(asset.odorName))
                return asset.odorName;
        }

        var fromData = GetChannelNameFromChannelData(index);
        if (!string.IsNullOrEmpty(fromData))
            return fromData;

        return $"Channel {index + 1}";
    }

    private static Color LerpTowards(Color from, Color to, float t)
    {
        return new Color(
            Mathf.Lerp(from.r, to.r, t),
            Mathf.Lerp(from.g, to.g, t),
            Mathf.Lerp(from.b, to.b, t)
        );
    }

    private void EnsureFooter()
    {
        if (_footerRT != null) return;
        if (globalIntensitySliderPrefab == null)
        {
            Debug.LogWarning("[ScentChannelGridUI] Global intensity slider prefab not assigned.");
            return;
        }
        // Instantiate prefab as child of this panel
        GameObject instance = UnityEngine.Object.Instantiate(globalIntensitySliderPrefab, transform);
        instance.name = "GlobalIntensity";
        _footerRT = instance.GetComponent<RectTransform>();
        if (_footerRT == null)
        {
            _footerRT = instance.AddComponent<RectTransform>();
        }
        // Make footer ignore GridLayoutGroup sizing/positioning
        var footerLE = instance.GetComponent<LayoutElement>();
        if (footerLE == null)
        {
            footerLE = instance.AddComponent<LayoutElement>();
        }
        footerLE.ignoreLayout = true;
        // Footer spans full width at very bottom
        _footerRT.anchorMin = new Vector2(0f, 0f);
        _footerRT.anchorMax = new Vector2(1f, 0f);
        _footerRT.pivot = new Vector2(0.5f, 0f);
        // Bottom-anchored position via anchoredPosition
        _footerRT.anchoredPosition = new Vector2(0f, footerPosY);
        _footerRT.sizeDelta = new Vector2(0f, footerHeight);

        // Assign label text - scope to the slider and prefer TMP first
        var labelTr = instance.transform.Find("Tube Name Text");
        if (labelTr != null)
        {
            var tmp = labelTr.GetComponent<TMP_Text>();
            if (tmp != null)
            {
                tmp.text = globalLabelText;
            }
            else
            {
                var uiText = labelTr.GetComponent<Text>();
                if (uiText != null)
                {
                    uiText.text = globalLabelText;
                }
            }
        }
        else
        {
            // If the expected child doesn't exist, try any child TMP/Text
            var tmpInChild = instance.GetComponentInChildren<TMP_Text>(true);
            if (tmpInChild != null)
            {
                tmpInChild.text = globalLabelText;
            }
            else
            {
                var uiInChild = instance.GetComponentInChildren<Text>(true);
                if (uiInChild != null)
                {
                    uiInChild.text = globalLabelText;
                }
            }
        }

        // Grab slider and wire events
        _footerSlider = instance.GetComponentInChildren<Slider>(true);
        if (_footerSlider != null)
        {
            // Initialize to max
            _footerSlider.value = _footerSlider.maxValue;
            // Initialize cached factor to 100%
            _globalIntensity01 = 1f;
            _footerSlider.onValueChanged.AddListener(OnGlobalSliderChanged);
        }
        else
        {
            Debug.LogWarning("[ScentChannelGridUI] Slider component not found in global intensity prefab.");
        }
    }

    private void OnGlobalSliderChanged(float value)
    {
        // Convert slider value to a normalized external factor (0..1) for downstream triggers.
        if (_footerSlider == null)
        {
            _globalIntensity01 = 1f;
            return;
        }
        float min = _footerSlider.minValue;
        float max = _footerSlider.maxValue;
        if (Mathf.Approximately(max, min))
        {
            _globalIntensity01 = 1f;
            return;
        }
        _globalIntensity01 = Mathf.Clamp01((value - min) / (max - min));
    }

    private float _GetFooterPad()
    {
        if (_footerRT != null) return Mathf.Max(footerHeight, _footerRT.rect.height);
        return footerHeight;
    }

    private void EnsureExitButton()
    {
        if (!addExitButton) return;
        if (_exitRT != null) return;

        GameObject go = new GameObject("ScentGridExitButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(transform, false);
        _exitRT = go.GetComponent<RectTransform>();
        _exitRT.anchorMin = new Vector2(1f, 1f);
        _exitRT.anchorMax = new Vector2(1f, 1f);
        _exitRT.pivot = new Vector2(1f, 1f);
        _exitRT.sizeDelta = exitButtonSize;
        _exitRT.anchoredPosition = new Vector2(-exitButtonOffset.x, -exitButtonOffset.y);

        var img = go.GetComponent<Image>();
        // Translucent dark background for the exit button
        img.color = new Color(0f, 0f, 0f, 0.25f);
        _exitButton = go.GetComponent<Button>();
        _exitButton.targetGraphic = img;

        // Ignore layout so the GridLayout doesn't position it
        var le = go.GetComponent<LayoutElement>();
        le.ignoreLayout = true;

        // Label
        GameObject labelGO = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
        RectTransform labelRT = labelGO.GetComponent<RectTransform>();
        labelRT.SetParent(go.transform, false);
        labelRT.anchorMin = Vector2.zero;
        labelRT.anchorMax = Vector2.one;
        labelRT.pivot = new Vector2(0.5f, 0.5f);
        labelRT.offsetMin = Vector2.zero;
        labelRT.offsetMax = Vector2.zero;

        var label = labelGO.GetComponent<Text>();
        label.text = string.IsNullOrEmpty(exitButtonText) ? "Exit" : exitButtonText;
        label.alignment = TextAnchor.MiddleCenter;
        label.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        label.fontSize = 24;
        label.color = Color.white;
        label.raycastTarget = false;

        _exitButton.onClick.AddListener(() => {
            if (exitTarget != null) exitTarget.SetActive(false); else gameObject.SetActive(false);
        });
    }

    #endregion

    [Serializable]
    public class IntEvent : UnityEvent<int> { }
}
