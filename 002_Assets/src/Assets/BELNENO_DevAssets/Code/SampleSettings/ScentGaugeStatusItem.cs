/*
 * Drives one scent gauge row: a name label, an optional sprite, a percentage shown as text and a
 * slider, and an overlay whose alpha marks the empty state. Missing serialized references are
 * filled by AutoWire, which searches child objects by case-insensitive name fragments. AutoWire
 * runs on editor validation when enabled, in Awake when a core reference is missing, and through
 * ResolveBindings. Both percent setters normalize their input and meet in ApplyPercent, so the
 * slider and the text agree.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ScentGaugeStatusItem : MonoBehaviour
{
   private const string DesktopEmptyOverlayName = "Content Scent Gauge Status";

   [Header("UI References")]
   [SerializeField] private Image scentGraphic;
   [SerializeField] private TextMeshProUGUI scentNameText;
   [SerializeField] private TextMeshProUGUI percentText;
   [SerializeField] private Slider percentSlider;
   [SerializeField] private Image percentFillImage;
   [SerializeField] private Image percentIndicatorImage;
   [SerializeField] private Image emptyStateOverlayImage;

   [Header("Behavior")]
   [SerializeField] private bool autoWireOnValidate = true;

   private void OnValidate()
   {
      if (!autoWireOnValidate)
         return;

      AutoWire();
   }

   private void Awake()
   {
      // The search is skipped when the name, graphic and percent text are set and a slider or an
      // indicator exists; otherwise AutoWire fills only the fields that are still null.
      if (scentGraphic != null && scentNameText != null && percentText != null && (percentSlider != null || percentIndicatorImage != null))
         return;

      AutoWire();
   }

   public void SetData(string scentName, int percent, Sprite graphic)
   {
      if (scentNameText != null)
         scentNameText.text = scentName;

      // A null sprite leaves the current one in place here, while SetGraphic hides the image
      // instead.
      if (scentGraphic != null && graphic != null)
      {
         scentGraphic.sprite = graphic;
         scentGraphic.enabled = true;
      }

      SetPercent(percent);
      // This uses the raw value, so any zero or negative input shows the overlay.
      SetEmptyStateVisible(percent <= 0);
   }

   public void SetScentName(string scentName)
   {
      if (scentNameText != null)
         scentNameText.text = scentName;
   }

   public void SetGraphic(Sprite graphic)
   {
      if (scentGraphic == null)
         return;

      scentGraphic.sprite = graphic;
      scentGraphic.enabled = graphic != null;
   }

   public void SetFillColor(Color color)
   {
      if (percentFillImage != null)
         percentFillImage.color = color;

      // The text takes the fill color only when the indicator exists; with just a slider, the text
      // keeps its own color.
      if (percentIndicatorImage != null)
      {
         percentIndicatorImage.color = color;
         if (percentText != null)
            percentText.color = color;
      }
   }

   public void SetEmptyStateVisible(bool visible)
   {
      if (emptyStateOverlayImage == null)
         return;

      // Only alpha changes, so the overlay keeps its authored RGB and its enabled state.
      Color color = emptyStateOverlayImage.color;
      color.a = visible ? 1f : 0f;
      emptyStateOverlayImage.color = color;
   }

   public void SetPercent(int percent)
   {
      // For example, 150 becomes value 1 and "100%", and -5 becomes 0 and "0%".
      int clampedPercent = Mathf.Clamp(percent, 0, 100);
      float value01 = clampedPercent / 100f;
      ApplyPercent(value01, clampedPercent);
   }

   public void SetPercent01(float value01)
   {
      float clamped01 = Mathf.Clamp01(value01);
      // For example, 0.456 shows as "46%", while the slider gets the unrounded 0.456.
      int percent = Mathf.RoundToInt(clamped01 * 100f);
      ApplyPercent(clamped01, percent);
   }

   private void ApplyPercent(float value01, int percent)
   {
      if (percentSlider != null) 
         percentSlider.value = value01;

      if (percentText != null)
         percentText.text = percent + "%";
   }

   private void AutoWire()
   {
      // Each lookup keeps an assigned reference and tries the second name only if the first finds
      // nothing; the first match in hierarchy order wins.
      scentGraphic = scentGraphic != null ? scentGraphic : FindImageByNameContains("img - Scent Graphic");
      scentGraphic = scentGraphic != null ? scentGraphic : FindImageByNameContains("img - Scent Graphc");

      scentNameText = scentNameText != null ? scentNameText : FindTextByNameContains("Text Body Scent");
      percentText = percentText != null ? percentText : FindTextByNameContains("Text Body Percen");
      percentText = percentText != null ? percentText : FindTextByNameContains("Text Body Gauge");

      percentSlider = percentSlider != null ? percentSlider : FindSliderByNameContains("ScentUsageBar");

      // This depends on the slider being resolved first, so it must stay after the slider lookup.
      if (percentFillImage == null && percentSlider != null && percentSlider.fillRect != null)
         percentFillImage = percentSlider.fillRect.GetComponent<Image>();

      if (percentIndicatorImage == null)
         percentIndicatorImage = FindImageByNameContains("Mobile Cassette Gauge Indicator");

      // The overlay can only be this object's own Image, and only when its name equals the
      // constant exactly, including case.
      if (emptyStateOverlayImage == null && string.Equals(gameObject.name, DesktopEmptyOverlayName, System.StringComparison.Ordinal))
         emptyStateOverlayImage = GetComponent<Image>();
   }

   public void ResolveBindings()
   {
      AutoWire();
   }

   private Image FindImageByNameContains(string nameContains)
   {
      // Passing true includes inactive children, and the search also covers this object itself.
      var images = GetComponentsInChildren<Image>(true);
      for (int i = 0; i < images.Length; i++)
      {
         if (NameContains(images[i].gameObject.name, nameContains))
            return images[i];
      }
      return null;
   }

   private TextMeshProUGUI FindTextByNameContains(string nameContains)
   {
      var texts = GetComponentsInChildren<TextMeshProUGUI>(true);
      for (int i = 0; i < texts.Length; i++)
      {
         if (NameContains(texts[i].gameObject.name, nameContains))
            return texts[i];
      }
      return null;
   }

   private Slider FindSliderByNameContains(string nameContains)
   {
      var sliders = GetComponentsInChildren<Slider>(true);
      for (int i = 0; i < sliders.Length; i++)
      {
         if (NameContains(sliders[i].gameObject.name, nameContains))
            return sliders[i];
      }
      return null;
   }

   private static bool NameContains(string source, string target)
   {
      if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target))
         return false;

      // The source is trimmed, then matched as a case-insensitive substring, so "Text Body
      // Percent" matches "Text Body Percen".
      return source.Trim().IndexOf(target, System.StringComparison.OrdinalIgnoreCase) >= 0;
   }
}
