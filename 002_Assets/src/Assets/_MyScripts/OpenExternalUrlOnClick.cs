/*
 * Opens a configured URL when the object is clicked, through an attached Button's onClick or, with
 * no Button, through the pointer-click event. Awake and Configure make the object able to receive
 * raycasts, adding a nearly transparent Image when no Graphic exists. The button field and
 * buttonListenerBound flag track which Button holds the Open listener across enable, disable and
 * reconfiguration.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class OpenExternalUrlOnClick : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private string url = "https://www.scentlab.example/about";
    [SerializeField] private bool ensureRaycastSurface = true;
    [SerializeField, Range(0.001f, 0.1f)] private float raycastSurfaceAlpha = 0.001f;

    private Button button;
    private bool buttonListenerBound;

    public void Configure(string destinationUrl, bool ensureButton = false, float extraHitPadding = 0f)
    {
        // Null or whitespace-only input leaves an empty URL, which Open later rejects with a
        // warning.
        url = string.IsNullOrWhiteSpace(destinationUrl) ? string.Empty : destinationUrl.Trim();
        EnsureRaycastSurface();

        Image imageSurface = GetComponent<Image>();
        if (imageSurface != null && extraHitPadding > 0f)
        {
            // Negative raycast padding enlarges the hit area; a padding of 8 becomes (-8,-8,-8,-8)
            // on every side.
            float padding = -Mathf.Abs(extraHitPadding);
            imageSurface.raycastPadding = new Vector4(padding, padding, padding, padding);
        }

        if (ensureButton && GetComponent<Button>() == null)
        {
            Button createdButton = gameObject.AddComponent<Button>();
            // The added Button has no visual transition or keyboard navigation; it only routes
            // clicks to Open.
            createdButton.transition = Selectable.Transition.None;
            createdButton.navigation = new Navigation { mode = Navigation.Mode.None };
            createdButton.targetGraphic = GetComponent<Graphic>();
        }

        BindButtonListener();
    }

    private void Awake()
    {
        EnsureRaycastSurface();
        BindButtonListener();
    }

    private void OnEnable()
    {
        BindButtonListener();
    }

    private void OnDisable()
    {
        UnbindButtonListener();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A present Button already opens the URL through its onClick listener.
        if (button != null)
        {
            return;
        }

        Open();
    }

    public void Open()
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            Debug.LogWarning("OpenExternalUrlOnClick: URL is not configured.");
            return;
        }

        string destination = url.Trim();
        // Text without a scheme separator gets https prepended; anything already containing :// is
        // kept as is.
        if (destination.IndexOf("://", StringComparison.OrdinalIgnoreCase) < 0)
        {
            destination = "https://" + destination;
        }

        Debug.Log("[OpenExternalUrlOnClick] Opening external URL: " + destination);
        Application.OpenURL(destination);
    }

    private void BindButtonListener()
    {
        Button currentButton = GetComponent<Button>();
        // Skips rebinding when the same Button already holds the listener, so repeated OnEnable or
        // Configure calls never add Open twice.
        if (buttonListenerBound && button == currentButton)
        {
            return;
        }

        // Removes the listener from the previously tracked Button before switching to the current
        // one, which may be a different component or none.
        UnbindButtonListener();

        button = currentButton;
        if (button == null)
        {
            return;
        }

        button.onClick.AddListener(Open);
        buttonListenerBound = true;
    }

    private void UnbindButtonListener()
    {
        if (!buttonListenerBound || button == null)
        {
            return;
        }

        button.onClick.RemoveListener(Open);
        buttonListenerBound = false;
    }

    private void EnsureRaycastSurface()
    {
        if (!ensureRaycastSurface)
        {
            return;
        }

        Graphic graphic = GetComponent<Graphic>();
        if (graphic == null)
        {
            Image image = gameObject.GetComponent<Image>();
            if (image == null)
            {
                image = gameObject.AddComponent<Image>();
            }

            image.sprite = null;
            image.type = Image.Type.Simple;
            // The clamp keeps the alpha between 0.001 and 0.1 even if the serialized value lies
            // outside the slider range.
            image.color = new Color(1f, 1f, 1f, Mathf.Clamp(raycastSurfaceAlpha, 0.001f, 0.1f));
            image.raycastTarget = true;
            TrySetAlphaHitThresholdZero(image);
            return;
        }

        graphic.raycastTarget = true;

        Image existingImage = graphic as Image;
        if (existingImage != null)
        {
            if (existingImage.color.a <= 0f)
            {
                existingImage.color = new Color(1f, 1f, 1f, Mathf.Clamp(raycastSurfaceAlpha, 0.001f, 0.1f));
            }

            TrySetAlphaHitThresholdZero(existingImage);
        }
    }

    private static void TrySetAlphaHitThresholdZero(Image image)
    {
        if (image == null)
        {
            return;
        }

        try
        {
            // Any exception from setting the threshold is swallowed, so a failure here never stops
            // setup.
            image.alphaHitTestMinimumThreshold = 0f;
        }
        catch (Exception)
        {
        }
    }
}
