/*
 * Carries the screen, theme and footer state values configured for one main panel.
 */
using SELDEREX;
using UnityEngine;
using UnityEngine.Serialization;

public class MonoMainPanel : MonoBehaviour
{
    public ScreenState screenState;
    public ThemeState themeState;
    public FooterState footerState;
}
