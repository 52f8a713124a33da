/*
 * Drives part of the mobile flow: it lays out scent-level intensity buttons, starts and stops BLE
 * scanning through the ConnectionManager, and reacts to that manager's device-found, connected,
 * disconnected and failed events. Each Hook method subscribes once per service instance, tracked
 * in managerHook, preferencesHook and notificationInboxHook, and hooking a different instance
 * first unhooks the old one so handlers never stack. The top-navigation notification button is
 * rebuilt in code from a fixed-size rounded background, a bell icon and a red unread dot. Every
 * dot is gathered into mobileNotificationUnreadIndicators and shown or hidden together from the
 * inbox attention count. Scan, connect and failure paths share flags such as scanning and
 * connectingSelected, and each stops competing coroutines before it changes state or page.
 */
using FenmeFen.CR;
using FenmeFen.DAG;
using FenmeFen.FCU;
using DG.Tweening;
using MPUIKIT;
using Newtonsoft.Json;
using NativeFilePickerNamespace;
using SELDEREX;
using SELDEREX.API;
using SimpleFileBrowser;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public partial class MainMobileFlowController : MonoBehaviour
{
    /// <summary>
    /// Finds every descendant whose name contains "Content Mobile Scent Levels Row"
    /// (case-insensitive) and spreads its direct Button children left to right across the row, 8
    /// units apart, each as tall as the row. For example, a 300-wide row with 3 buttons has 16
    /// units of gaps, so each button is (300 - 16) / 3 ≈ 94.67 wide.
    /// </summary>
    private static void NormalizeScentLabIntensityButtonRects( Transform scentLabIntensityRoot )
    {
        if( scentLabIntensityRoot == null )
        {
            return;
        }

        // Passing true includes inactive objects, so rows that are hidden when this runs are still
        // normalized.
        RectTransform[] allRects = scentLabIntensityRoot.GetComponentsInChildren<RectTransform>( true );
        for( int rootIndex = 0; rootIndex < allRects.Length; rootIndex++ )
        {
            RectTransform rowRect = allRects[rootIndex];
            if( rowRect == null
                || rowRect.name.IndexOf( "Content Mobile Scent Levels Row", System.StringComparison.OrdinalIgnoreCase ) < 0 )
            {
                continue;
            }

            // rect.height can read 0 before a layout pass has run, so the sizeDelta magnitude is
            // used as a fallback; width gets the same treatment.
            float rowHeight = rowRect.rect.height > 0f
                ? rowRect.rect.height
                : Mathf.Abs( rowRect.sizeDelta.y );
            float rowWidth = rowRect.rect.width > 0f
                ? rowRect.rect.width
                : Mathf.Abs( rowRect.sizeDelta.x );
            // Rows with no measurable height are left untouched; a zero width is not skipped here
            // and is handled by the width fallback below.
            if( rowHeight <= 0f )
            {
                continue;
            }

            List<RectTransform> buttonRects = new List<RectTransform>();
            // Only direct children that carry a Button are laid out; other children and nested
            // buttons keep their own placement.
            for( int childIndex = 0; childIndex < rowRect.childCount; childIndex++ )
            {
                RectTransform childRect = rowRect.GetChild( childIndex ) as RectTransform;
                if( childRect == null )
                {
                    continue;
                }

                if( childRect.GetComponent<Button>() == null )
                {
                    continue;
                }

                buttonRects.Add( childRect );
            }

            if( buttonRects.Count == 0 )
            {
                continue;
            }

            const float spacing = 8f;
            // n buttons have n - 1 gaps, e.g. 3 buttons give 2 × 8 = 16.
            float totalSpacing = spacing * Mathf.Max( 0, buttonRects.Count - 1 );
            float buttonWidth = ( rowWidth - totalSpacing ) / buttonRects.Count;
            // When the row is narrower than its gaps (width 0 with 3 buttons gives -16 / 3), every
            // button takes the first button's own width instead, so the row can overflow.
            if( buttonWidth <= 0f )
            {
                buttonWidth = buttonRects[0].rect.width > 0f
                    ? buttonRects[0].rect.width
                    : Mathf.Abs( buttonRects[0].sizeDelta.x );
            }

            for( int buttonIndex = 0; buttonIndex < buttonRects.Count; buttonIndex++ )
            {
                RectTransform buttonRect = buttonRects[buttonIndex];
                if( buttonRect == null )
                {
                    continue;
                }

                // Anchoring to the row's top-left corner makes the positions below measured from
                // that corner; the pivot is not changed, so they place each button's pivot.
                buttonRect.anchorMin = new Vector2( 0f, 1f );
                buttonRect.anchorMax = new Vector2( 0f, 1f );

                Vector2 buttonSize = buttonRect.sizeDelta;
                buttonSize.x = buttonWidth;
                buttonSize.y = rowHeight;
                buttonRect.sizeDelta = buttonSize;

                // With width 94.67 and spacing 8, index 1 lands at 47.33 + 102.67 = 150; y puts
                // the pivot half the row height below the top edge.
                float centeredX = ( buttonWidth * 0.5f ) + ( buttonIndex * ( buttonWidth + spacing ) );
                Vector2 anchoredPosition = buttonRect.anchoredPosition;
                anchoredPosition.x = centeredX;
                anchoredPosition.y = -rowHeight * 0.5f;
                buttonRect.anchoredPosition = anchoredPosition;
            }
        }
    }

    /// <summary>
    /// Deactivates descendant TextMeshPro and legacy Text objects whose name contains "Button
    /// Text", so labels are hidden whichever text system the button uses. The root is skipped even
    /// if its own name matches, and nothing is destroyed.
    /// </summary>
    private static void HideLegacyIntensityButtonText( Transform buttonRoot )
    {
        if( buttonRoot == null )
        {
            return;
        }

        TMP_Text[] tmpTexts = buttonRoot.GetComponentsInChildren<TMP_Text>( true );
        for( int index = 0; index < tmpTexts.Length; index++ )
        {
            TMP_Text tmpText = tmpTexts[index];
            if( tmpText == null || tmpText.transform == buttonRoot )
            {
                continue;
            }

            if( tmpText.gameObject.name.IndexOf( "Button Text", System.StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                tmpText.gameObject.SetActive( false );
            }
        }

        Text[] legacyTexts = buttonRoot.GetComponentsInChildren<Text>( true );
        for( int index = 0; index < legacyTexts.Length; index++ )
        {
            Text legacyText = legacyTexts[index];
            if( legacyText == null || legacyText.transform == buttonRoot )
            {
                continue;
            }

            if( legacyText.gameObject.name.IndexOf( "Button Text", System.StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                legacyText.gameObject.SetActive( false );
            }
        }
    }

    /// <summary>
    /// Deactivates descendant images whose name contains "img - Level", skipping the root so the
    /// button's own graphic stays visible.
    /// </summary>
    private static void HideLegacyIntensityButtonIcon( Transform buttonRoot )
    {
        if( buttonRoot == null )
        {
            return;
        }

        Image[] images = buttonRoot.GetComponentsInChildren<Image>( true );
        for( int index = 0; index < images.Length; index++ )
        {
            Image image = images[index];
            if( image == null || image.transform == buttonRoot )
            {
                continue;
            }

            if( image.gameObject.name.IndexOf( "img - Level", System.StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                image.gameObject.SetActive( false );
            }
        }
    }

    /// <summary>
    /// Stops the availability-scan, auto-connect recovery, scan-restart, device-switch and
    /// connected-success coroutines so none of them runs alongside the new scan. With clear set,
    /// the discovered list, its key set and the selection are reset together so keys and rows stay
    /// in step; without it, earlier results stay listed.
    /// </summary>
    private void BeginScan( bool clear, bool useSavedPreferences = false )
    {
        ConnectionManager manager = GetManager();
        if( manager == null )
        {
            return;
        }

        StopAppleBleAvailabilityScanRoutine();
        StopAppleBleAutoConnectRecoveryRoutine();
        StopScanRestartAfterDisconnectRoutine();
        StopMobileDeviceSwitchRoutine();
        StopBleConnectedSuccessRoutine();

        if( clear )
        {
            discoveredDevices.Clear();
            discoveredKeys.Clear();
            selectedDeviceIndex = -1;
        }

        // scanning must be true before BeginScanTransport, which returns early when it is false.
        scanning = true;
        connectingSelected = false;
        // -1 means no connect timeout is pending.
        connectUiTimeoutUntil = -1f;
        BeginScanTransport( useSavedPreferences );
        RefreshScanningBackButtonState();
        RefreshRows( false );
    }

    /// <summary>
    /// Either hands control to a saved-device auto-connect or clears the auto-connect target and
    /// initializes the manager for BLE with SpatialBroadcast style. Nothing happens when the
    /// manager is missing or scanning was cleared.
    /// </summary>
    private void BeginScanTransport( bool useSavedPreferences )
    {
        ConnectionManager manager = GetManager();
        if( manager == null || !scanning )
        {
            return;
        }

        if( TryBeginSavedBleAutoConnectFromScanningPage( useSavedPreferences ) )
        {
            return;
        }

        manager.ClearBleAutoConnectTarget();
        manager.Init( DeviceState.BLE, BLEConnectionStyle.SpatialBroadcast );
    }

    /// <summary>
    /// Nulling the field after stopping makes repeat calls no-ops and lets a new routine be stored
    /// later; the recovery-routine stopper below follows the same pattern.
    /// </summary>
    private void StopAppleBleAvailabilityScanRoutine()
    {
        if( appleBleAvailabilityScanRoutine == null )
        {
            return;
        }

        StopCoroutine( appleBleAvailabilityScanRoutine );
        appleBleAvailabilityScanRoutine = null;
    }

    private void StopAppleBleAutoConnectRecoveryRoutine()
    {
        if( appleBleAutoConnectRecoveryRoutine == null )
        {
            return;
        }

        StopCoroutine( appleBleAutoConnectRecoveryRoutine );
        appleBleAutoConnectRecoveryRoutine = null;
    }

    /// <summary>
    /// Returns true only when saved preferences were requested, the preferences service exists, a
    /// reconnect target is saved, its preferred state is BLE and TryBeginPreferredConnection
    /// succeeds. Any false result leaves the caller to start a plain scan.
    /// </summary>
    private bool TryBeginSavedBleAutoConnectFromScanningPage( bool useSavedPreferences )
    {
        if( !useSavedPreferences )
        {
            return false;
        }

        QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
        if( preferences == null
            || !preferences.HasAutoReconnectTarget()
            || preferences.ResolvePreferredDeviceState() != DeviceState.BLE )
        {
            return false;
        }

        if( !preferences.TryBeginPreferredConnection() )
        {
            return false;
        }

        Debug.Log( "[MainMobileFlowController] BLE connection page is auto-connecting to the saved device." );
        return true;
    }

    /// <summary>
    /// The two Apple BLE coroutines are stopped even when no scan is running; manager.StopScan is
    /// called only while scanning is true, so calling this twice is harmless.
    /// </summary>
    private void StopScan()
    {
        StopAppleBleAvailabilityScanRoutine();
        StopAppleBleAutoConnectRecoveryRoutine();
        if( !scanning )
        {
            return;
        }

        ConnectionManager manager = GetManager();
        if( manager != null )
        {
            manager.StopScan();
        }

        scanning = false;
    }

    /// <summary>
    /// Returns early when no manager exists or this instance is already hooked; a different
    /// instance is unhooked first. Removing each listener before adding it keeps a handler from
    /// being registered twice on the same UnityEvent.
    /// </summary>
    void HookConnectionEvents()
    {
        ConnectionManager manager = ConnectionManager.instance;
        if( manager == null || ReferenceEquals( managerHook, manager ) )
        {
            return;
        }

        UnhookConnectionEvents();
        managerHook = manager;
        managerHook.OnNewDeviceFound.RemoveListener( HandleNewDeviceFound );
        managerHook.OnNewDeviceFound.AddListener( HandleNewDeviceFound );
        managerHook.OnBLEConnected.RemoveListener( HandleBleConnected );
        managerHook.OnBLEConnected.AddListener( HandleBleConnected );
        managerHook.OnBLEDisconnected.RemoveListener( HandleBleDisconnected );
        managerHook.OnBLEDisconnected.AddListener( HandleBleDisconnected );
        managerHook.OnBLEConnectionAttemptFailed.RemoveListener( HandleBleConnectionAttemptFailed );
        managerHook.OnBLEConnectionAttemptFailed.AddListener( HandleBleConnectionAttemptFailed );
    }

    /// <summary>
    /// Clearing managerHook lets a later HookConnectionEvents hook again, even to the same
    /// instance.
    /// </summary>
    void UnhookConnectionEvents()
    {
        if( managerHook == null )
        {
            return;
        }

        managerHook.OnNewDeviceFound.RemoveListener( HandleNewDeviceFound );
        managerHook.OnBLEConnected.RemoveListener( HandleBleConnected );
        managerHook.OnBLEDisconnected.RemoveListener( HandleBleDisconnected );
        managerHook.OnBLEConnectionAttemptFailed.RemoveListener( HandleBleConnectionAttemptFailed );
        managerHook = null;
    }

    /// <summary>
    /// Same once-per-instance pattern as the connection hook; both preference events route to one
    /// handler.
    /// </summary>
    void HookPreferencesEvents()
    {
        QuariraPreferencesService preferences = QuariraPreferencesService.EnsureInstance();
        if( preferences == null || ReferenceEquals( preferencesHook, preferences ) )
        {
            return;
        }

        UnhookPreferencesEvents();
        preferencesHook = preferences;
        preferencesHook.PreferencesChanged -= HandleSharedPreferencesChanged;
        preferencesHook.PreferencesChanged += HandleSharedPreferencesChanged;
        preferencesHook.DeviceSettingsChanged -= HandleSharedPreferencesChanged;
        preferencesHook.DeviceSettingsChanged += HandleSharedPreferencesChanged;
    }

    void UnhookPreferencesEvents()
    {
        if( preferencesHook == null )
        {
            return;
        }

        preferencesHook.PreferencesChanged -= HandleSharedPreferencesChanged;
        preferencesHook.DeviceSettingsChanged -= HandleSharedPreferencesChanged;
        preferencesHook = null;
    }

    /// <summary>
    /// Unlike the other hooks, an already-hooked inbox still triggers an indicator refresh, so
    /// calling this always brings the dots up to date.
    /// </summary>
    void HookNotificationInboxEvents()
    {
        QuariraNotificationInboxService inbox = QuariraNotificationInboxService.EnsureInstance();
        if( inbox == null )
        {
            return;
        }

        if( ReferenceEquals( notificationInboxHook, inbox ) )
        {
            RefreshMobileNotificationUnreadIndicators();
            return;
        }

        UnhookNotificationInboxEvents();
        notificationInboxHook = inbox;
        notificationInboxHook.InboxChanged -= HandleNotificationInboxChanged;
        notificationInboxHook.InboxChanged += HandleNotificationInboxChanged;
        RefreshMobileNotificationUnreadIndicators();
    }

    void UnhookNotificationInboxEvents()
    {
        if( notificationInboxHook == null )
        {
            return;
        }

        notificationInboxHook.InboxChanged -= HandleNotificationInboxChanged;
        notificationInboxHook = null;
    }

    void HandleNotificationInboxChanged()
    {
        RefreshMobileNotificationUnreadIndicators();
    }

    /// <summary>
    /// Looks up the notification button by exact name and falls back to the legacy settings button
    /// name; returns null when neither exists under contentRect.
    /// </summary>
    static RectTransform FindMobileTopNavigationNotificationButton( RectTransform contentRect )
    {
        if( contentRect == null )
        {
            return null;
        }

        RectTransform notificationButton = FindDeepExact(
            contentRect,
            MobileTopNavigationNotificationButtonName ) as RectTransform;
        if( notificationButton != null )
        {
            return notificationButton;
        }

        return FindDeepExact(
            contentRect,
            MobileLegacyTopNavigationSettingsButtonName ) as RectTransform;
    }

    /// <summary>
    /// Renames the rect so later lookups by the notification name find it, then fixes it to a
    /// square size. Its own layout groups and size fitter are disabled, and a LayoutElement with
    /// equal min and preferred sizes and no flex keeps parent layouts from resizing it. Root Image
    /// components are disabled and a Button with color tint and no navigation is added if none
    /// exists.
    /// </summary>
    void ConfigureMobileTopNavigationNotificationButton( RectTransform buttonRect )
    {
        if( buttonRect == null )
        {
            return;
        }

        buttonRect.gameObject.name = MobileTopNavigationNotificationButtonName;
        buttonRect.sizeDelta = new Vector2(
            MobileTopNavigationNotificationButtonSize,
            MobileTopNavigationNotificationButtonSize );
        DisableNotificationButtonInternalLayout( buttonRect );

        LayoutElement layout = buttonRect.GetComponent<LayoutElement>();
        if( layout == null )
        {
            layout = buttonRect.gameObject.AddComponent<LayoutElement>();
        }

        layout.ignoreLayout = false;
        layout.minWidth = MobileTopNavigationNotificationButtonSize;
        layout.minHeight = MobileTopNavigationNotificationButtonSize;
        layout.preferredWidth = MobileTopNavigationNotificationButtonSize;
        layout.preferredHeight = MobileTopNavigationNotificationButtonSize;
        layout.flexibleWidth = 0f;
        layout.flexibleHeight = 0f;

        Image[] existingImages = buttonRect.GetComponents<Image>();
        for( int index = 0; index < existingImages.Length; index++ )
        {
            if( existingImages[index] != null )
            {
                existingImages[index].enabled = false;
            }
        }

        Button button = buttonRect.GetComponent<Button>();
        if( button == null )
        {
            button = buttonRect.gameObject.AddComponent<Button>();
            button.transition = Selectable.Transition.ColorTint;
            button.navigation = new Navigation
            {
                mode = Navigation.Mode.None,
            };
        }

        // Runs backwards because children are destroyed inside the loop. Every child except the
        // unread dot is removed, so repeated calls rebuild the background and icon without
        // duplicates; deactivating first hides each child right away.
        for( int index = buttonRect.childCount - 1; index >= 0; index-- )
        {
            Transform child = buttonRect.GetChild( index );
            if( child == null )
            {
                continue;
            }

            if( string.Equals( child.name, MobileNotificationUnreadIndicatorName, StringComparison.Ordinal ) )
            {
                continue;
            }

            child.gameObject.SetActive( false );
            DestroyUnityObject( child.gameObject );
        }

        RectTransform background = CreateUiRect( "Notification Button Background", buttonRect );
        PositionMobileNotificationButtonChild(
            background,
            MobileTopNavigationNotificationButtonSize,
            MobileTopNavigationNotificationButtonSize );
        // First sibling draws the background behind the icon and the dot.
        background.SetAsFirstSibling();

        MPImageBasic fill = AddRoundedRectImage(
            background.gameObject,
            MobileTopNavigationNotificationFillColor,
            4f,
            true );
        fill.OutlineWidth = 1f;
        fill.OutlineColor = MobileTopNavigationNotificationOutlineColor;
        // The rounded fill becomes the tint target, since the root's own images were disabled
        // above.
        button.targetGraphic = fill;

        RectTransform icon = CreateUiRect( "Icon Notifications", buttonRect );
        PositionMobileTopNavigationNotificationIcon( icon );

        Image image = icon.gameObject.AddComponent<Image>();
        image.sprite = Resources.Load<Sprite>( "DesktopPreferencesIcons/notification_bell_smooth_raster" );
        image.type = Image.Type.Simple;
        image.preserveAspect = true;
        image.useSpriteMesh = false;
        image.color = MobileTopNavigationNotificationIconColor;
        // The icon does not take raycasts, so taps reach the graphic beneath it.
        image.raycastTarget = false;
        PositionMobileTopNavigationNotificationIcon( icon );

        // The dot is attached after the icon so it ends up as the last, topmost child, and the
        // layout refresh then reapplies every size.
        AttachMobileNotificationUnreadIndicator( buttonRect );
        RefreshMobileTopNavigationNotificationButtonLayout( buttonRect );
    }

    static void PositionMobileTopNavigationNotificationIcon( RectTransform icon )
    {
        PositionMobileNotificationButtonChild(
            icon,
            MobileTopNavigationNotificationIconSize,
            MobileTopNavigationNotificationIconSize );
    }

    /// <summary>
    /// Refreshes the home and scent-lab top-navigation buttons; a null reference is skipped.
    /// </summary>
    void RefreshMobileTopNavigationNotificationButtonLayout()
    {
        RefreshMobileTopNavigationNotificationButtonLayout( topNavigationRightButtonRect );
        RefreshMobileTopNavigationNotificationButtonLayout( scentLabTopNavigationRightButtonRect );
    }

    /// <summary>
    /// Reapplies size and child positions without rebuilding anything. Unlike the configure step it
    /// never adds a LayoutElement, and children are found by name among direct children only.
    /// </summary>
    static void RefreshMobileTopNavigationNotificationButtonLayout( RectTransform buttonRect )
    {
        if( buttonRect == null )
        {
            return;
        }

        buttonRect.sizeDelta = new Vector2(
            MobileTopNavigationNotificationButtonSize,
            MobileTopNavigationNotificationButtonSize );
        DisableNotificationButtonInternalLayout( buttonRect );

        LayoutElement layout = buttonRect.GetComponent<LayoutElement>();
        if( layout != null )
        {
            layout.minWidth = MobileTopNavigationNotificationButtonSize;
            layout.minHeight = MobileTopNavigationNotificationButtonSize;
            layout.preferredWidth = MobileTopNavigationNotificationButtonSize;
            layout.preferredHeight = MobileTopNavigationNotificationButtonSize;
            layout.flexibleWidth = 0f;
            layout.flexibleHeight = 0f;
        }

        RectTransform background = buttonRect.Find( "Notification Button Background" ) as RectTransform;
        if( background != null )
        {
            PositionMobileNotificationButtonChild(
                background,
                MobileTopNavigationNotificationButtonSize,
                MobileTopNavigationNotificationButtonSize );
        }

        RectTransform icon = buttonRect.Find( "Icon Notifications" ) as RectTransform;
        if( icon != null )
        {
            PositionMobileTopNavigationNotificationIcon( icon );
        }

        RectTransform indicator = buttonRect.Find( MobileNotificationUnreadIndicatorName ) as RectTransform;
        if( indicator != null )
        {
            PositionMobileNotificationUnreadIndicator( indicator );
        }
    }

    /// <summary>
    /// The dot is 12 × 12 and sits 14 units right of and 14 units above the button's center, toward
    /// its top-right corner.
    /// </summary>
    static void PositionMobileNotificationUnreadIndicator( RectTransform indicator )
    {
        PositionMobileNotificationButtonChild(
            indicator,
            12f,
            12f,
            14f,
            14f );
    }

    /// <summary>
    /// Centered anchors and pivot make the offsets relative to the parent's center; rotation and
    /// scale are reset so any prefab values do not distort the child.
    /// </summary>
    static void PositionMobileNotificationButtonChild(
        RectTransform rect,
        float width,
        float height,
        float offsetX = 0f,
        float offsetY = 0f )
    {
        if( rect == null )
        {
            return;
        }

        rect.anchorMin = new Vector2( 0.5f, 0.5f );
        rect.anchorMax = new Vector2( 0.5f, 0.5f );
        rect.pivot = new Vector2( 0.5f, 0.5f );
        rect.anchoredPosition = new Vector2( offsetX, offsetY );
        // Setting the 3D position as well zeroes the local z offset.
        rect.anchoredPosition3D = new Vector3( offsetX, offsetY, 0f );
        rect.sizeDelta = new Vector2( width, height );
        rect.localRotation = Quaternion.identity;
        rect.localScale = Vector3.one;
    }

    /// <summary>
    /// Disables rather than removes the layout group and size fitter on the button root only, so
    /// they cannot override the fixed size set by callers.
    /// </summary>
    static void DisableNotificationButtonInternalLayout( RectTransform buttonRect )
    {
        if( buttonRect == null )
        {
            return;
        }

        LayoutGroup[] groups = buttonRect.GetComponents<LayoutGroup>();
        for( int index = 0; index < groups.Length; index++ )
        {
            if( groups[index] != null )
            {
                groups[index].enabled = false;
            }
        }

        ContentSizeFitter fitter = buttonRect.GetComponent<ContentSizeFitter>();
        if( fitter != null )
        {
            fitter.enabled = false;
        }
    }

    /// <summary>
    /// Adds a small red attention dot to a mobile top-navigation notification button.
    /// </summary>
    RectTransform AttachMobileNotificationUnreadIndicator( RectTransform buttonRect )
    {
        if( buttonRect == null )
        {
            return null;
        }

        // An existing dot is reused by name, so repeated calls never add a second one.
        RectTransform indicator = buttonRect.Find( MobileNotificationUnreadIndicatorName ) as RectTransform;
        if( indicator == null )
        {
            indicator = CreateUiRect( MobileNotificationUnreadIndicatorName, buttonRect );
            AddCircleImage( indicator.gameObject, MobileNotificationUnreadIndicatorColor, false );
        }

        PositionMobileNotificationUnreadIndicator( indicator );
        // Keep the indicator above the background and icon children.
        indicator.SetAsLastSibling();

        // The list is checked before adding so one dot is tracked once.
        if( !mobileNotificationUnreadIndicators.Contains( indicator ) )
        {
            mobileNotificationUnreadIndicators.Add( indicator );
        }

        // Refreshing right away makes a new dot match the current attention state.
        RefreshMobileNotificationUnreadIndicators();
        return indicator;
    }

    /// <summary>
    /// Safe hook for generic mobile button creation paths. Only buttons that look like
    /// notification buttons receive the indicator.
    /// </summary>
    void AttachMobileNotificationUnreadIndicatorIfNotificationButton( RectTransform buttonRect )
    {
        if( !IsLikelyMobileNotificationButton( buttonRect ) )
        {
            return;
        }

        AttachMobileNotificationUnreadIndicator( buttonRect );
    }

    /// <summary>
    /// Matches when the button's name, or any descendant's including inactive ones, contains
    /// "Notification" or "Bell" (case-insensitive substring), so a child named "Notification Badge"
    /// also qualifies.
    /// </summary>
    static bool IsLikelyMobileNotificationButton( RectTransform buttonRect )
    {
        if( buttonRect == null )
        {
            return false;
        }

        if( buttonRect.name.IndexOf( "Notification", System.StringComparison.OrdinalIgnoreCase ) >= 0
            || buttonRect.name.IndexOf( "Bell", System.StringComparison.OrdinalIgnoreCase ) >= 0 )
        {
            return true;
        }

        Transform[] childTransforms = buttonRect.GetComponentsInChildren<Transform>( true );
        for( int index = 0; index < childTransforms.Length; index++ )
        {
            Transform child = childTransforms[index];
            if( child == null )
            {
                continue;
            }

            string name = child.name;
            if( name.IndexOf( "Notification", System.StringComparison.OrdinalIgnoreCase ) >= 0
                || name.IndexOf( "Bell", System.StringComparison.OrdinalIgnoreCase ) >= 0 )
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Gathers dots under homeRoot and scentLabRoot, repositions both top-navigation buttons, then
    /// sets every tracked dot from one shared flag. The loop runs backwards so entries whose
    /// objects were destroyed, which Unity's null comparison reports as null, can be removed in
    /// place.
    /// </summary>
    void RefreshMobileNotificationUnreadIndicators()
    {
        CollectExistingMobileNotificationUnreadIndicators( homeRoot );
        CollectExistingMobileNotificationUnreadIndicators( scentLabRoot );
        RefreshMobileTopNavigationNotificationButtonLayout();

        bool showIndicator = ShouldShowMobileNotificationUnreadIndicator();
        for( int index = mobileNotificationUnreadIndicators.Count - 1; index >= 0; index-- )
        {
            RectTransform indicator = mobileNotificationUnreadIndicators[index];
            if( indicator == null )
            {
                mobileNotificationUnreadIndicators.RemoveAt( index );
                continue;
            }

            indicator.gameObject.SetActive( showIndicator );
            if( showIndicator )
            {
                // Moved to the top again in case other children were added after the dot.
                indicator.SetAsLastSibling();
            }
        }
    }

    /// <summary>
    /// Only objects named exactly like the indicator, compared ordinally, are collected; inactive
    /// ones are included.
    /// </summary>
    void CollectExistingMobileNotificationUnreadIndicators( Transform root )
    {
        if( root == null )
        {
            return;
        }

        RectTransform[] rects = root.GetComponentsInChildren<RectTransform>( true );
        for( int index = 0; index < rects.Length; index++ )
        {
            RectTransform rect = rects[index];
            if( rect == null || rect.name != MobileNotificationUnreadIndicatorName )
            {
                continue;
            }

            if( !mobileNotificationUnreadIndicators.Contains( rect ) )
            {
                mobileNotificationUnreadIndicators.Add( rect );
            }
        }
    }

    /// <summary>
    /// Prefers the hooked inbox and falls back to the static Instance; with no inbox the dots stay
    /// hidden, otherwise they show once AttentionCount is 1 or more.
    /// </summary>
    bool ShouldShowMobileNotificationUnreadIndicator()
    {
        QuariraNotificationInboxService inbox = notificationInboxHook != null
            ? notificationInboxHook
            : QuariraNotificationInboxService.Instance;

        return inbox != null && inbox.AttentionCount > 0;
    }

    /// <summary>
    /// Reached from both PreferencesChanged and DeviceSettingsChanged; the preferences view is
    /// refreshed only when it exists.
    /// </summary>
    void HandleSharedPreferencesChanged()
    {
        RefreshMobileNotificationUnreadIndicators();
        mobilePreferencesView?.Refresh();
    }

    /// <summary>
    /// The firmware-restart handler may consume the device first, then a connected-device result
    /// may be suppressed, then duplicates are dropped by key. A device reported twice with the same
    /// key yields one row, and only a new key triggers RefreshRows(true).
    /// </summary>
    void HandleNewDeviceFound( CrossPlatformDevice device )
    {
        if( TryHandleMobileFirmwareRestartDeviceFound( device ) )
        {
            return;
        }

        string key = BuildDeviceKey( device );
        if( ShouldSuppressConnectedDeviceScanResult( device, key ) )
        {
            return;
        }

        if( discoveredKeys.Contains( key ) )
        {
            return;
        }

        discoveredKeys.Add( key );
        discoveredDevices.Add( device );
        RefreshRows( true );
    }

    /// <summary>
    /// During an expected firmware restart, a connect event counts as reconnect evidence only after
    /// the restart disconnect was seen. Once the handoff is ready and the restarting page has been
    /// left, a repeat event is ignored.
    /// </summary>
    void HandleBleConnected()
    {
        if( mobileFirmwareRestartExpected )
        {
            if( mobileFirmwareRestartRecovery.IsReadyForHandoff
                && currentPage != Page.MobileFirmwareRestarting )
            {
                Debug.Log( "[MainMobileFlowController] Duplicate BLE connected event arrived after firmware restart readiness; retaining the completed handoff state." );
                return;
            }

            if( !mobileFirmwareRestartDisconnectObserved )
            {
                Debug.Log( "[MainMobileFlowController] BLE connected event arrived before the expected firmware restart disconnect; ignoring it as reconnect evidence." );
                return;
            }

            // Records the reconnect, clears the connect-attempt timer (-1 means none) and stops
            // the restart scan; the flow then waits for device metadata instead of running the
            // normal connect path.
            mobileFirmwareRestartConnectionObserved = true;
            mobileFirmwareRestartRecovery.ObserveConnection();
            mobileFirmwareRestartConnectAttemptActive = false;
            mobileFirmwareRestartConnectAttemptStartedAt = -1f;
            StopMobileFirmwareRestartScan();
            ResetDeviceStatusForNewBleConnection();
            Debug.Log( "[MainMobileFlowController] Firmware restart reconnect observed; waiting for device metadata readiness." );
            return;
        }

        // The normal path stops startup, pending coroutines, the name fetch and the scan so none
        // of them acts on the new connection.
        StopStartupSequence();
        StopBleConnectedSuccessRoutine();
        StopMobileDeviceSwitchRoutine();
        StopScanRestartAfterDisconnectRoutine();
        StopConnectedDeviceNameFetch( false );
        StopScan();

        homeAddDeviceScanStartedConnected = false;
        openHomeAfterBleDeviceReadiness = false;
        connectingSelected = true;
        ResetDeviceStatusForNewBleConnection();
        connectUiTimeoutUntil = -1f;
        // Unscaled time ignores timeScale; a 3 s guard at unscaledTime 10 suppresses disconnect
        // navigation until 13, and a guard of 0 or less sets -1, meaning no guard.
        suppressDisconnectNavigationUntil = postConnectDisconnectGuardSeconds > 0f
            ? Time.unscaledTime + postConnectDisconnectGuardSeconds
            : -1f;
        // A connection with nothing selected, such as an auto-connect, selects the first
        // discovered device.
        if( selectedDeviceIndex < 0 && discoveredDevices.Count > 0 )
        {
            selectedDeviceIndex = 0;
        }

        RememberConnectedDeviceForScanningFilter();

        // Both dirty flags are raised so RefreshRows rebuilds the rows' structure and visuals.
        rowStructureDirty = true;
        rowVisualsDirty = true;
        RefreshRows( false );

        // The success page is shown only when it is enabled, the select page exists and a selected
        // row is present; the same flag tells the readiness gate which path is active.
        bool shouldShowDeviceSelectSuccess = showBleConnectedSuccessPage
            && selectPage != null
            && SelectedDeviceRowCount() > 0;
        if( shouldShowDeviceSelectSuccess )
        {
            SetPage( Page.DeviceSelect, true );
        }

        BeginConnectedDeviceReadinessGate( shouldShowDeviceSelectSuccess );
        RefreshUi();
    }

    void HandleBleConnectionAttemptFailed( string reason )
    {
        if( mobileFirmwareRestartExpected )
        {
            // A failed attempt during an expected firmware restart must not cancel the restart recovery.
            return;
        }

        // Failures are reported only while this controller is connecting a selected device or
        // switching devices; any other failed attempt is ignored.
        if( !connectingSelected && !switchingMobileDeviceBeforeConnect )
        {
            return;
        }

        PresentBleConnectionFailure( reason );
    }

    /// <summary>
    /// Stores where the failure page's back button returns and normalizes the reason, then clears
    /// every in-progress flag and sets both timers to -1 so no connect timeout or disconnect guard
    /// acts after the failure. The failure copy is applied before the page switch so the page opens
    /// with the right text.
    /// </summary>
    void PresentBleConnectionFailure( string reason )
    {
        pairingFailureReturnTarget = ResolveValidScanningBackTarget( scanningBackTarget );
        bleConnectionFailureReason = QuariraBleConnectionFailurePolicy.NormalizeReason( reason );
        StopMobileDeviceSwitchRoutine();
        connectingSelected = false;
        waitingForBleDeviceReadiness = false;
        bleConnectedSuccessHoldComplete = false;
        openHomeAfterBleDeviceReadiness = false;
        connectUiTimeoutUntil = -1f;
        suppressDisconnectNavigationUntil = -1f;
        homeAddDeviceScanStartedConnected = false;

        Debug.LogWarning( "[MainMobileFlowController] BLE connection attempt failed. reason=" + bleConnectionFailureReason );

        ApplyPairingFailureCopy();
        RefreshScanningBackButtonState();
        RefreshRows( false );
        SetPage( Page.PairingFailed, true );
    }
}
