/*
 * Serializable container for the app's current screen, transition, theme, scroll, footer, lock and
 * content states, plus the active home panel. The setters only assign fields. footerState,
 * contentState and currentHomePanel have no setter and are written directly, as ScrollToNewItem
 * does for contentState.
 */
using SELDEREX;
using UnityEngine;

[System.Serializable]
public class AppStateMachine
{
    public ScreenState previousScreen;
    public ScreenState screenState;
    public TransitionState transitionState;
    public ThemeState themesState;
    public ScrollingState scrollingState;
    public FooterState footerState;
    public LockState lockState;
    public ContentState contentState;
    public MainPanelTransitioner currentHomePanel;
    
    public void SetScreenState(ScreenState screenState) {
        this.screenState = screenState;
    }

    /// <summary>
    /// Records the given screen as the previous one and leaves screenState unchanged.
    /// </summary>
    public void SetPreviousState(ScreenState screenState) {
        this.previousScreen = screenState;
    }

    public void SetTransitionState(TransitionState transitionState) {
        this.transitionState = transitionState;
    }

    public void SetThemeState(ThemeState themeState) {
        this.themesState = themeState;
    }

    public void SetScrollingState(ScrollingState scrollingState) {
        this.scrollingState = scrollingState;
    }
    
    public void SetLockState(LockState lockState) {
        this.lockState = lockState;
    }
}
