/*
 * Holds a single shared Gradient that stays null until Init runs, so Init must be called before it
 * is evaluated.
 */
using UnityEngine;

// Colour scale for fill levels, from empty (0) to full (1): red, amber, then green.
public static class GradientColor
{
    public static Gradient gradient;

    /// <summary>
    /// Later calls keep the first gradient. Outside the key range Unity returns the end colours, so
    /// anything below 0.05 is red and anything above 0.5 is green.
    /// </summary>
    public static void Init()
    {
        if (gradient != null)
        {
            return;
        }

        gradient = new Gradient();
        gradient.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(0.9f, 0.25f, 0.25f, 1f), 0.05f),
                new GradientColorKey(new Color(0.95f, 0.72f, 0.13f, 1f), 0.2f),
                new GradientColorKey(new Color(0.2f, 0.78f, 0.35f, 1f), 0.5f)
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 1f)
            });
    }
}
