/*
 * Builds the Studio scene's object tree from code. Build adds the root canvas, input handling and
 * the manager objects, runs the section builders in a fixed order, and deactivates the Prefabs
 * root as its last step. Each builder passes slash-separated paths made from the string prefixes
 * below to the SceneBuilder helpers, fills component fields through Set, and hooks clicks up
 * through Wire. Set uses reflection, so private serialized fields can be assigned by name. One
 * ScentData instance created in Build goes to every component here that has a tempScentData field,
 * so all of them share one working scent. Later builders reach the managers through
 * Singleton<T>.Instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MPUIKIT;
using SELDEREX;
using SELDEREX.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;
using static Quarira.Host.SceneBuilder;

namespace Quarira.Host
{
    // Scene "Studio": the scent timeline studio. Its managers (Singleton<T>), the timeline (media screen, time slider, dot
    // ruler, thumbnail strip, scent track, scent creator), the lists (media library, My Scenes, Explore, Bookmarks, scent
    // library, My Scents), the custom scent editor, the settings page, the account form, the intro pages and the pop-ups,
    // each with the serialized references its script reads, and the scene's button calls (persistent listeners).
    // The list rows the UI manager clones are prefab assets: objects under the inactive root "Prefabs".
    public static partial class Scenes
    {
        /// <summary>
        /// Entry point for the Studio scene. All of the building happens in StudioScene.Build,
        /// which keeps the path constants and helpers private to that nested class.
        /// </summary>
        private static void BuildStudio()
        {
            StudioScene.Build();
        }

        /// <summary>
        /// Path constants are prefixes that get joined to child names with "/". For example,
        /// Timeline + "/Header/Save" gives "Canvas/Timeline/Header/Save". Changing a constant
        /// changes every path built from it.
        /// </summary>
        private static class StudioScene
        {
            /// <summary>
            /// Section roots under Canvas. Each section builder builds its child paths from one of
            /// these, and BuildLists also reuses Timeline to reach the timeline's header and add
            /// buttons.
            /// </summary>
            private const string Timeline = "Canvas/Timeline";
            private const string Creator = "Canvas/Scent Creator";
            private const string Editor = "Canvas/Scent Editor";
            private const string Settings = "Canvas/Settings";
            private const string Popups = "Canvas/Popups";
            /// <summary>
            /// Every prefab builder puts its paths under this root. Build sets it inactive only
            /// after all of those builders have run.
            /// </summary>
            private const string Prefabs = "Prefabs";
            /// <summary>
            /// Number of scent channels. It sets the length of ScentPlaybackManager.coreOdorAssets
            /// and the number of rows BuildEditor makes, "Channel 1" through "Channel 16". Unlike
            /// the path constants, it is public.
            /// </summary>
            public const int Channels = 16;

            /// <summary>
            /// Order matters here. The managers are requested before the section builders, which
            /// read them through Singleton&lt;T&gt;.Instance instead of taking them as arguments.
            /// BuildTimeline runs before BuildLists, which asks the same Save and Cancel paths for
            /// their button components. The Prefabs root is deactivated only after every builder
            /// has put objects under it.
            /// </summary>
            public static void Build()
            {
                // The root Canvas gets a GraphicRaycaster, the uGUI component that lets pointer
                // events hit the graphics under it.
                Ui("Canvas", typeof(Canvas), typeof(GraphicRaycaster));
                AddEventSystem();
                // Turns on the serial transport with auto-connect, the same two flags
                // BuildScentMatch sets on its ConnectionManager.
                var connection = Ui<ConnectionManager>("ConnectionManager");
                connection.EnableSerial = true;
                connection.SerialAutoConnect = true;
                Ui<DeviceStatus>("DeviceStatus");
                // Unity raises an exception when a tag is assigned that is not in the project's
                // tag list, so "CESGlobalParent" must exist there.
                Ui("CES Global Parent").tag = "CESGlobalParent";
                Ui<TimelineManager>("TimelineManager");
                Ui<SavedDataManager>("SavedDataManager");
                // Resources.Load returns null when no asset matches the name. Set would then store
                // null without complaint, because it only checks that the field exists.
                Set(Ui<MediaManager>("MediaManager"), "library", Resources.Load<MediaLibrary>("MediaLibrary"));
                var presets = Ui<PresetLibraryManager>("PresetLibraryManager");
                Set(presets, "brandedScenes", Resources.Load<BrandedScenes>("BrandedScenes"));
                Set(presets, "builtInScents", Resources.Load<SELDEREXScents>("SELDEREXScents"));
                // Kept in a local because BuildLists wires the My Scents import button to this
                // instance and gives it to the My Scent row prefab as its csvHandler.
                var import = Ui<ImportCSV>("ImportCSV");
                import._importedFormula = new SavedFormula();

                // Created in memory rather than loaded from an asset. BuildTimeline hands this one
                // instance to the time slider, scent track, both playback managers, the creator
                // tools and the duration and intensity sliders, so they all read and write the
                // same working scent.
                ScentData scentData = ScriptableObject.CreateInstance<ScentData>();
                Ui<UIManager>("UIManager");
                var app = Ui<AppManager>("AppManager");
                // appStateMachine is read off the AppManager right after the request above, so it
                // must already be non-null here. Otherwise this line throws a
                // NullReferenceException.
                app.appStateMachine.currentHomePanel = Ui<MainPanelTransitioner>("Canvas/Home");
                Txt("Canvas/Home/Title", "Quarira Studio");

                // These builders run in this order. BuildTimeline needs the scentData local, and
                // BuildLists needs the ImportCSV local. The rest take no arguments and work
                // through the singletons.
                BuildTimeline(scentData);
                BuildEditor();
                BuildLists(import);
                BuildPopups();
                BuildSettings();
                BuildAccount();
                BuildIntro();
                // Deactivated last, after the row, block, dot, thumbnail, gauge and slider
                // templates under this root have all been set up.
                Ui(Prefabs).SetActive(false);
            }

            /// <summary>
            /// Builds the header buttons, media screen, time slider with its play button, dot
            /// ruler, thumbnail strip, scent track, MediaPlaybackManager, scent creator and
            /// ScentPlaybackManager. Each part is built before whatever holds a reference to it, so
            /// every Set call receives a reference that has already been created.
            /// </summary>
            private static void BuildTimeline(ScentData scentData)
            {
                // Read through the singleton here, but used only at the end to put the timeline
                // into its Clear state.
                var timelineManager = Singleton<TimelineManager>.Instance;
                var save = Ui(Timeline + "/Header/Save", typeof(Button), typeof(TimelineSaveButton));
                Set(save.GetComponent<TimelineSaveButton>(), "saveText", Txt(Timeline + "/Header/Save/Text", "SAVE"));
                Set(save.GetComponent<TimelineSaveButton>(), "disabledColor", Color.gray);
                Set(save.GetComponent<TimelineSaveButton>(), "readyToSaveColor", Color.white);
                // The lambda reaches UIManager only at click time. Clicking Save opens the
                // save-scene pop-up built in BuildPopups, and the actual save runs from that
                // pop-up's buttons.
                Wire(save.GetComponent<Button>(), () => Singleton<UIManager>.Instance.SetSaveScenePopUpActive(true));
                var cancel = Ui(Timeline + "/Header/Cancel", typeof(Button), typeof(TimelineCancelButton));
                Set(cancel.GetComponent<TimelineCancelButton>(), "cancelText", Txt(Timeline + "/Header/Cancel/Text", "CANCEL"));

                // Media screen, sibling of the time slider (fullscreen moves it to CES Global Parent and back).
                string screen = Timeline + "/Media Screen";
                var holder = Ui(screen, typeof(Mask), typeof(MediaScreenHolder)).GetComponent<MediaScreenHolder>();
                // emptyScreen is a public field, so it is assigned directly. The audio, video and
                // fullscreen-control objects go through Set.
                holder.emptyScreen = Ui(screen + "/Empty Screen");
                Txt(screen + "/Empty Screen/Text", "Add media to start");
                Set(holder, "audioScreen", Ui(screen + "/Audio Screen"));
                Set(holder, "videoScreen", Ui(screen + "/Video Screen"));
                Set(holder, "fullScreenMediaControls", Ui(screen + "/Fullscreen Controls"));
                // The holder stores the fullscreen controls first, then they are hidden. The
                // reference stays valid while the object is inactive.
                Ui(screen + "/Fullscreen Controls").SetActive(false);
                // The exit-fullscreen lambda goes through MediaPlaybackManager, which is requested
                // further down. This works because the lambda body runs only when the button is
                // clicked.
                Wire(Ui<Button>(screen + "/Fullscreen Controls/Exit Fullscreen"), () => Singleton<MediaPlaybackManager>.Instance.ExitFullScreenVideoPlayer());
                // Uses the holder's method group, so the click calls OpenFullScreen on this holder
                // instance.
                Wire(Ui<Button>(screen + "/Fullscreen"), holder.OpenFullScreen);
                var video = Ui(screen + "/Video Player", typeof(RawImage), typeof(VideoPlayer)).GetComponent<VideoPlayer>();
                // A 1280x720 render texture with depth 0, meaning no depth buffer, set as the
                // video player's target texture.
                video.targetTexture = new RenderTexture(1280, 720, 0);
                var audio = Ui<AudioSource>(screen + "/Audio Source");

                // The slider comes before the play button, the dot generator and the playback
                // manager, so they can reference it. It in turn receives the play button and the
                // dot generator once those exist.
                var slider = Ui(Timeline + "/Time Slider", typeof(Slider), typeof(TimelineSlider)).GetComponent<TimelineSlider>();
                Set(slider, "slider", slider.GetComponent<Slider>());
                Set(slider, "timeStampField", Txt(Timeline + "/Time Stamp"));
                Set(slider, "timeStampField227", Txt(Timeline + "/Time Stamp 227"));
                Set(slider, "mediaThumbnailScrollbar", Ui<Scrollbar>(Timeline + "/Media Scrollbar"));
                Set(slider, "scentScrollbar", Ui<Scrollbar>(Timeline + "/Scent Scrollbar"));
                Set(slider, "tempScentData", scentData);
                var play = Ui(Timeline + "/Play", typeof(Button), typeof(MediaPlaybackButton)).GetComponent<MediaPlaybackButton>();
                Set(play, "playIcon", Ui(Timeline + "/Play/Play Icon", typeof(Image)));
                Set(play, "pauseIcon", Ui(Timeline + "/Play/Pause Icon", typeof(Image)));
                Set(slider, "mediaPlaybackButton", play);

                var dots = Ui<TimelineDotGenerator>(Timeline + "/Dots");
                Set(dots, "timelineSlider", slider);
                // ScrollWithBar sets the dots' ScrollRect scrollbar and content. The same Content
                // path then fills both contentParent and contentWidthTransform, so the dots are
                // parented to, and sized by, one transform.
                Set(dots, "dotScrollRect", ScrollWithBar(Timeline + "/Dots"));
                Set(dots, "contentParent", Ui(Timeline + "/Dots/Content").transform);
                Set(dots, "contentWidthTransform", Ui(Timeline + "/Dots/Content").transform);
                Set(dots, "dotPrefab", DotPrefab());
                Set(slider, "timelineDotGenerator", dots);

                var thumbnails = Ui(Timeline + "/Thumbnails", typeof(Button), typeof(MediaThumbnailGenerator)).GetComponent<MediaThumbnailGenerator>();
                // Same layout as the dots: one Content transform serves as both the parent and the
                // width source for the thumbnails.
                Set(thumbnails, "dotScrollRect", ScrollWithBar(Timeline + "/Thumbnails"));
                Set(thumbnails, "contentParent", Ui(Timeline + "/Thumbnails/Content").transform);
                Set(thumbnails, "contentWidthTransform", Ui(Timeline + "/Thumbnails/Content").transform);
                Set(thumbnails, "thumbnailPrefab", ThumbnailPrefab());
                Set(thumbnails, "button", thumbnails.GetComponent<Button>());

                var track = Ui<ScentTimeline>(Timeline + "/Scent Track");
                // A ScrollRect is requested on Scroll but not stored. The track's fields all point
                // at Scroll/Content below it.
                Ui<ScrollRect>(Timeline + "/Scent Track/Scroll");
                Set(track, "contentRoot", Ui(Timeline + "/Scent Track/Scroll/Content").transform);
                Set(track, "contentWidthObject", Ui(Timeline + "/Scent Track/Scroll/Content").transform);
                // The Content path is used three times: as the block parent, as the width source
                // and for its background Image.
                Set(track, "contentBackgroundImage", Ui<Image>(Timeline + "/Scent Track/Scroll/Content"));
                Set(track, "scentBlockPrefab", ScentBlockPrefab());
                Set(track, "tempScentData", scentData);
                Set(track, "selectScentButton", Ui<Button>(Timeline + "/Select Scent"));
                Set(track, "altSelectScentButton", Ui<Button>(Timeline + "/Alt Select Scent"));

                // Requested after everything it references exists. timelineSlider is a public
                // field and is assigned directly; the other fields go through Set.
                var media = Ui<MediaPlaybackManager>("MediaPlaybackManager");
                media.timelineSlider = slider;
                Set(media, "timelineDotGenerator", dots);
                Set(media, "mediaThumbnailGenerator", thumbnails);
                Set(media, "mediaScreenHolder", holder);
                Set(media, "videoPlayer", video);
                Set(media, "audioSource", audio);
                Set(media, "tempScentData", scentData);

                var creator = Ui<ScentCreatorTools>(Creator);
                Set(creator, "tempScentData", scentData);
                Set(creator, "scentCreatorStateLabel", Txt(Creator + "/State"));
                // The Add Scent Instruction button is given its own Button reference. Its label is
                // stored on the creator rather than on the button.
                var instruction = Ui(Creator + "/Add Scent Instruction", typeof(Button), typeof(ScentAddInstructionButton));
                Set(instruction.GetComponent<ScentAddInstructionButton>(), "button", instruction.GetComponent<Button>());
                Set(creator, "scentInstructionButtonStateLabel", Txt(Creator + "/Add Scent Instruction/Text", "+ ADD SCENT"));
                Set(creator, "scentAddInstructionButton", instruction.GetComponent<ScentAddInstructionButton>());
                var selection = Ui(Creator + "/Scent Name", typeof(Button), typeof(ScentSelectionButton));
                Set(selection.GetComponent<ScentSelectionButton>(), "scentNameText", Txt(Creator + "/Scent Name/Text", "SELECT SCENT"));
                Set(creator, "scentSelectionButton", selection.GetComponent<ScentSelectionButton>());
                // The duration and intensity sliders both get the shared scentData. Only intensity
                // gets a range here, with a maximum of 10, while the editor's channel sliders use
                // 100.
                var duration = Ui(Creator + "/Duration", typeof(Slider), typeof(ScentDurationSlider)).GetComponent<ScentDurationSlider>();
                Set(duration, "slider", duration.GetComponent<Slider>());
                Set(duration, "tempScentData", scentData);
                Set(creator, "scentDurationSlider", duration);
                var intensity = Ui(Creator + "/Intensity", typeof(Slider), typeof(ScentIntensitySlider)).GetComponent<ScentIntensitySlider>();
                intensity.GetComponent<Slider>().maxValue = 10;
                Set(intensity, "slider", intensity.GetComponent<Slider>());
                Set(intensity, "tempScentData", scentData);
                Set(creator, "scentIntensitySlider", intensity);
                var create = Ui(Creator + "/Create", typeof(Button), typeof(ScentCreateButton)).GetComponent<ScentCreateButton>();
                Set(create, "button", create.GetComponent<Button>());
                Set(create, "label", Txt(Creator + "/Create/Text", "CREATE"));
                Set(creator, "scentCreateButton", create);
                var remove = Ui<Button>(Creator + "/Remove");
                // Remove and Close resolve ScentPlaybackManager inside their lambdas, so the
                // lookup happens at click time, after the manager below has been requested.
                Wire(remove, () => Singleton<ScentPlaybackManager>.Instance.RemoveScentFromTimeline());
                Set(creator, "scentRemoveButton", remove);
                Wire(Ui<Button>(Creator + "/Close"), () => Singleton<ScentPlaybackManager>.Instance.HideModal());

                // Requested after the track and the creator, so both can be assigned to its public
                // fields right away.
                var scents = Ui<ScentPlaybackManager>("ScentPlaybackManager");
                scents.scentTimeline = track;
                scents.scentCreatorTools = creator;
                scents.tempScentData = scentData;
                // Sized to Channels (16). Every entry starts as null, and nothing here fills the
                // array.
                scents.coreOdorAssets = new OdorAsset[Channels];
                // Send Rate and Burst Count sit under the Scent Editor path, though they belong to
                // this manager. BuildEditor later uses the same Editor prefix for its own
                // children.
                scents.SendRateInput = Input(Editor + "/Send Rate");
                scents.PlayBurstInputField = Input(Editor + "/Burst Count");
                // Starts the timeline empty. The Discard Scene pop-up returns it to the same Clear
                // state through UIManager.UpdateTimelineState.
                timelineManager.CurrentTimelineState = TimelineManager.TimelineState.Clear;
            }

            /// <summary>
            /// Builds the custom scent editor: the name field, four action buttons, and one row per
            /// channel with a slider, a preview button and intensity and note inputs.
            /// </summary>
            private static void BuildEditor()
            {
                var editor = Ui<EditableScentManager>(Editor);
                // The editor starts with a fresh SavedFormula object rather than null, just as
                // ImportCSV does in Build.
                editor._savedFormula = new SavedFormula();
                Set(editor, "_inputField", Input(Editor + "/Scent Name"));
                Set(editor, "previewButton", Ui<Button>(Editor + "/Preview"));
                Set(editor, "saveButton", Ui<Button>(Editor + "/Save"));
                Set(editor, "backButton", Ui<Button>(Editor + "/Back"));
                Set(editor, "zeroButton", Ui<Button>(Editor + "/Zero"));
                var sliders = new Slider[Channels];
                // The loop index is zero-based, while the names are one-based. For i = 0 the row
                // is "Canvas/Scent Editor/Channels/Channel 1", its slider is ".../Channel
                // 1/Channel 1 Slider", and channelIndex gets 0.
                for (int i = 0; i < Channels; i++)
                {
                    string row = Editor + "/Channels/Channel " + (i + 1);
                    string name = row + "/Channel " + (i + 1) + " Slider";
                    GameObject sliderObject = Ui(name, typeof(Slider));
                    sliders[i] = sliderObject.GetComponent<Slider>();
                    // Channel sliders get a maximum of 100, ten times the creator's intensity
                    // slider.
                    sliders[i].maxValue = 100;
                    Txt(name + "/Tube Name Text");
                    Ui<MPImageBasic>(name + "/Fill Area/Fill");
                    // ScentPercentagePreview and ScentSliderElement are added to the slider's own
                    // object, not to the row.
                    var percent = sliderObject.AddComponent<ScentPercentagePreview>();
                    Set(percent, "percentText", Txt(name + "/Percent"));
                    var preview = Ui(row + "/Channel " + (i + 1) + " Preview", typeof(Button), typeof(TubePreviewButton));
                    // The zero-based channel index, for example 15 on the Channel 16 row.
                    preview.GetComponent<TubePreviewButton>().channelIndex = i;
                    var element = sliderObject.AddComponent<ScentSliderElement>();
                    Set(element, "playPreviewButton", preview.GetComponent<Button>());
                    // IntensityInput and ChannelNoteInput are public and set directly. Each row's
                    // inputs get their Placeholder and Text children through Input.
                    element.IntensityInput = Input(row + "/Channel " + (i + 1) + " Intensity");
                    element.ChannelNoteInput = Input(row + "/Channel " + (i + 1) + " Note");
                }

                // The array is assigned once, after the loop. Its order is channel order, so
                // sliders[0] is Channel 1.
                Set(editor, "scentSliders", sliders);
                // UIManagerField calls Set on the UIManager singleton, so these two objects become
                // UIManager fields, not editor fields.
                UIManagerField("ScentEditorDelete", Ui(Editor + "/Delete Scent"));
                UIManagerField("ScentEditorSpacer", Ui(Editor + "/Spacer"));
                // A single listener whose lambda runs three calls in a fixed order: remove the
                // user scent, rebuild the formula lists, then reset the editor's cancel/delete
                // state.
                Wire(Ui<Button>(Editor + "/Delete Scent"), () =>
                {
                    Singleton<SavedDataManager>.Instance.RemoveUserScent();
                    Singleton<UIManager>.Instance.ReinitializeFormulas();
                    Singleton<UIManager>.Instance.ScentEditorCancelDeleteReset();
                });
                // Hidden after wiring. The button keeps its listener while it is inactive.
                Ui(Editor + "/Delete Scent").SetActive(false);
            }

            /// <summary>
            /// Fills UIManager with the list roots, timeline controls and row prefabs. It also
            /// wires the import, send-data-and-reset and add-scent buttons.
            /// </summary>
            private static void BuildLists(ImportCSV import)
            {
                var ui = Singleton<UIManager>.Instance;
                Set(ui, "dynamicBackground", Ui<Image>("Canvas/Background"));
                Set(ui, "VideoLibraryUI", Ui("Canvas/Media Library/Videos"));
                Set(ui, "AudioLibraryUI", Ui("Canvas/Media Library/Audio"));
                Set(ui, "MySceneLibraryUI", Ui("Canvas/My Scenes/List"));
                // Only the label's GameObject is stored, so UIManager handles the no-scenes
                // warning as an object.
                Set(ui, "noScenesWarning", Txt("Canvas/My Scenes/No Scenes", "No scenes yet").gameObject);
                Set(ui, "exploreScenesRoot", Ui("Canvas/Explore/List"));
                Set(ui, "bookmarkRoot", Ui("Canvas/Bookmarks/List"));
                Set(ui, "UserScentLibraryUI", Ui("Canvas/Scent Library/User Scents"));
                Set(ui, "selderexLibraryScentsRoot", Ui("Canvas/Scent Library/SELDEREX Scents"));
                ui.MyScents = Ui("Canvas/My Scents");
                Set(ui, "MyScentRoot", Ui("Canvas/My Scents/List"));
                // Wired to the ImportCSV from Build, the same instance the My Scent row prefab
                // holds as its csvHandler.
                Wire(Ui<Button>("Canvas/My Scents/Import Scent"), import.OnImportBtnClicked);
                Set(ui, "topMenu", Ui("Canvas/Top Menu"));
                Wire(Ui<Button>("Canvas/Home/Send Data And Reset"), () => Singleton<UIManager>.Instance.SetResetDataPopUp(true));
                var footer = Ui<StaticFooterTransitioner>("Canvas/Footer");
                Set(footer, "panelRect", Ui("Canvas/Footer/Panel").transform);
                Set(footer, "shadowRect", Ui("Canvas/Footer/Shadow").transform);
                Set(ui, "_staticFooter", footer);
                // Same Save and Cancel paths BuildTimeline set up, now asked for their
                // TimelineSaveButton and TimelineCancelButton components so UIManager can hold
                // them.
                Set(ui, "timelineSaveButton", Ui<TimelineSaveButton>(Timeline + "/Header/Save"));
                Set(ui, "timelineCancelButton", Ui<TimelineCancelButton>(Timeline + "/Header/Cancel"));
                Set(ui, "mediaTimelineOutline", Ui(Timeline + "/Media Outline"));
                Set(ui, "scentTimelineOutline", Ui(Timeline + "/Scent Outline"));
                Set(ui, "timelineAddMediaButton", Ui<Button>(Timeline + "/Add Media"));
                Set(ui, "timelineAddScentButton", Ui<Button>(Timeline + "/Add Scent"));
                Set(ui, "timelineAddScentBackgroundButton", Ui<Button>(Timeline + "/Add Scent Background"));
                // The Add Scent button is both stored on UIManager (above) and wired here to show
                // the scent modal.
                Wire(Ui<Button>(Timeline + "/Add Scent"), () => Singleton<ScentPlaybackManager>.Instance.ShowModal());

                // Each prefab builder returns its template's root object or component, and
                // UIManager stores it in the matching field.
                Set(ui, "videoPreviewElement", VideoRowPrefab());
                Set(ui, "audioPreviewElement", AudioRowPrefab());
                Set(ui, "myScenePreviewElement", SceneCardPrefab());
                Set(ui, "userScentPreviewElement", UserScentRowPrefab());
                Set(ui, "MyScentPreview", MyScentRowPrefab(import));
                Set(ui, "selderexLibraryScentElement", SelderexScentRowPrefab());
                // The New Scent template is built inline. Its click resets the scent editor's
                // cancel/delete state.
                GameObject newScent = Ui(Prefabs + "/New Scent", typeof(Button));
                Wire(newScent.GetComponent<Button>(), () => Singleton<UIManager>.Instance.ScentEditorCancelDeleteReset());
                Set(ui, "newScentElement", newScent);
            }

            /// <summary>
            /// Builds the pop-ups under Popups, registers each one with UIManager and wires their
            /// buttons, then deactivates them all at the end.
            /// </summary>
            private static void BuildPopups()
            {
                var ui = Singleton<UIManager>.Instance;
                string save = Popups + "/Save Scene";
                Set(ui, "savePopUp", Ui(save));
                Set(ui, "sceneNameInput", Input(save + "/Scene Name"));
                var category = Ui<TMP_Dropdown>(save + "/Category");
                // Replaces the dropdown's option list with three entries: index 0 is "Memory
                // Boosting", 1 is "Stomach Soother" and 2 is "Unknown".
                category.options = new List<TMP_Dropdown.OptionData>
                {
                    new TMP_Dropdown.OptionData("Memory Boosting"), new TMP_Dropdown.OptionData("Stomach Soother"), new TMP_Dropdown.OptionData("Unknown"),
                };
                Set(ui, "categoryDropdown", category);
                // Two listeners, added in this order: save the new scene, then write the saved
                // data as JSON.
                Wire(Ui<Button>(save + "/Save New"), () => Singleton<TimelineManager>.Instance.SaveNewScene(), () => Singleton<SavedDataManager>.Instance.SaveJsonData());
                // Overwrite swaps pop-ups: it hides Save Scene, then shows Overwrite Scene.
                Wire(Ui<Button>(save + "/Overwrite"), () => Singleton<UIManager>.Instance.SetSaveScenePopUpActive(false), () => Singleton<UIManager>.Instance.SetOverwritePopUpActive(true));
                Wire(Ui<Button>(save + "/Close"), () => Singleton<UIManager>.Instance.SetSaveScenePopUpActive(false));

                string overwrite = Popups + "/Overwrite Scene";
                Set(ui, "overWritePopUp", Ui(overwrite));
                Txt(overwrite + "/Text", "Overwrite the scene you are editing?");
                // Confirm mirrors Save New, except that it saves over the scene being edited
                // before writing the JSON.
                Wire(Ui<Button>(overwrite + "/Confirm Overwrite"), () => Singleton<TimelineManager>.Instance.SaveExistingScene(), () => Singleton<SavedDataManager>.Instance.SaveJsonData());
                Wire(Ui<Button>(overwrite + "/Cancel Overwrite"), () => Singleton<UIManager>.Instance.SetOverwritePopUpActive(false));

                string discard = Popups + "/Discard Scene";
                Set(ui, "discardPopUp", Ui(discard));
                // Four listeners: clear the media, clear the scent track through
                // ScentPlaybackManager.scentTimeline, set the timeline state to Clear, then close
                // the pop-up.
                Wire(Ui<Button>(discard + "/Confirm Discard"),
                    () => Singleton<MediaPlaybackManager>.Instance.ClearSceneMedia(),
                    () => Singleton<ScentPlaybackManager>.Instance.scentTimeline.ClearScentTimeline(),
                    () => Singleton<UIManager>.Instance.UpdateTimelineState(TimelineManager.TimelineState.Clear),
                    () => Singleton<UIManager>.Instance.SetDiscardScenePopUpActive(false));
                Wire(Ui<Button>(discard + "/Cancel Discard"), () => Singleton<UIManager>.Instance.SetDiscardScenePopUpActive(false));

                // The Loading pop-up is just a label, and UIManager holds its GameObject.
                Set(ui, "loadingPopUp", Txt(Popups + "/Loading", "Loading...").gameObject);

                string delete = Popups + "/Delete Scene";
                Set(ui, "deleteSceneModal", Ui(delete));
                Txt(delete + "/Text", "Delete this scene?");
                // Five listeners: remove the pending scene, write the JSON, rebuild My Scenes and
                // Explore, then close the modal.
                Wire(Ui<Button>(delete + "/Confirm Delete"),
                    () => Singleton<SavedDataManager>.Instance.RemovePendingScene(),
                    () => Singleton<SavedDataManager>.Instance.SaveJsonData(),
                    () => Singleton<UIManager>.Instance.ReinitalizeUserScenes(),
                    () => Singleton<UIManager>.Instance.ReinitalizeExplore(),
                    () => Singleton<UIManager>.Instance.SetDeleteSceneModalActive(false));
                Wire(Ui<Button>(delete + "/Cancel Delete"), () => Singleton<UIManager>.Instance.SetDeleteSceneModalActive(false));

                string discardScent = Popups + "/Discard Scent";
                Set(ui, "discardScentPopUp", Ui(discardScent));
                Txt(discardScent + "/Text", "Delete this scent?");
                // Scent deletion follows the same pattern: remove the pending scent, write the
                // JSON, rebuild the formula lists, then close.
                Wire(Ui<Button>(discardScent + "/Confirm Delete Scent"),
                    () => Singleton<SavedDataManager>.Instance.RemovePendingScent(),
                    () => Singleton<SavedDataManager>.Instance.SaveJsonData(),
                    () => Singleton<UIManager>.Instance.ReinitializeFormulas(),
                    () => Singleton<UIManager>.Instance.SetDiscardScentActive(false));
                Wire(Ui<Button>(discardScent + "/Cancel Delete Scent"), () => Singleton<UIManager>.Instance.SetDiscardScentActive(false));

                string reset = Popups + "/Reset Data";
                Set(ui, "resetDataPopUp", Ui(reset));
                // The EmailSender sits on the Send Data button and gets the passcode input and its
                // texts. Wrong Pin and No Content are stored as GameObjects.
                var sender = Ui(reset + "/Send Data", typeof(Button), typeof(EmailSender)).GetComponent<EmailSender>();
                Set(sender, "inputField", Input(reset + "/Passcode"));
                Set(sender, "title", Txt(reset + "/Title", "Send Data & Reset"));
                Set(sender, "subheader", Txt(reset + "/Subheader", "Enter the passcode to send and reset the app's data."));
                Set(sender, "wrongPin", Txt(reset + "/Wrong Pin", "Wrong passcode").gameObject);
                Set(sender, "noContent", Txt(reset + "/No Content", "Nothing to send").gameObject);
                Wire(Ui<Button>(reset + "/Close Reset"), () => Singleton<UIManager>.Instance.SetResetDataPopUp(false));

                string fullscreen = Popups + "/Fullscreen Preview";
                // One object carries the video player, the audio source and the playback script.
                // playOnAwake is turned off, so the video does not start when the object is
                // enabled.
                var preview = Ui(fullscreen, typeof(VideoPlayer), typeof(AudioSource), typeof(FullscreenMediaPlayback)).GetComponent<FullscreenMediaPlayback>();
                preview.GetComponent<VideoPlayer>().playOnAwake = false;
                Set(preview, "videoPlayer", preview.GetComponent<VideoPlayer>());
                Set(preview, "audioSource", preview.GetComponent<AudioSource>());
                Set(preview, "titleText", Txt(fullscreen + "/Title"));
                Set(ui, "fullscreenScentPreview", preview);
                Wire(Ui<Button>(fullscreen + "/Close Preview"), () => Singleton<UIManager>.Instance.SetFullscreenMediaPopUpActive(false));

                // Runs after all the pop-ups are built. Wrong Pin and No Content are listed by
                // path so that, like the pop-ups, they are hidden.
                foreach (string popup in new[] { save, overwrite, discard, Popups + "/Loading", delete, discardScent, reset, fullscreen, reset + "/Wrong Pin", reset + "/No Content" })
                {
                    Ui(popup).SetActive(false);
                }
            }

            /// <summary>
            /// SettingsPage fields are public and assigned directly. Its open and close methods are
            /// wired as method groups, so each click calls this page instance.
            /// </summary>
            private static void BuildSettings()
            {
                var page = Ui<SettingsPage>(Settings);
                // Two 1x1 sprites on new 1x1 textures with the pivot at Vector2.zero, the
                // bottom-left corner, named "status-ok" and "status-error".
                page.DeviceStatusOkImage = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
                page.DeviceStatusOkImage.name = "status-ok";
                page.DeviceStatusErrorImage = Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.zero);
                page.DeviceStatusErrorImage.name = "status-error";
                page.DeviceStatusPageOpenBtn = Ui<Button>(Settings + "/Device Status");
                // Device Status opens the error pop-up whose close button is wired just below.
                Wire(page.DeviceStatusPageOpenBtn, page.OpenErrorDisplayPopUp);
                page.DeviceStatusImage = Ui<Image>(Settings + "/Device Status/Icon");
                page.DeviceStatusText = Txt(Settings + "/Device Status/Text");
                page.ErrorDisplayPopUp = Ui(Settings + "/Errors");
                page.ErrorList = Txt(Settings + "/Errors/List");
                page.ErrorDisplayPopUpCloseBtn = Ui<Button>(Settings + "/Errors/Close Errors");
                Wire(page.ErrorDisplayPopUpCloseBtn, page.CloseErrorDisplayPopUp);
                page.DevModeText = Txt(Settings + "/Developer Mode/Text");
                Wire(Ui<Button>(Settings + "/Developer Mode"), page.OpenDevModePopUp);
                page.DevModePopUp = Ui(Settings + "/Developer Mode Popup");
                Wire(Ui<Button>(Settings + "/Developer Mode Popup/Enable Developer Mode"), page.EnableDevMode);
                Wire(Ui<Button>(Settings + "/Developer Mode Popup/Close Developer Mode"), page.CloseDevModePopUp);
                page.CartridgeInfoPopUpOpenBtn = Ui<Button>(Settings + "/Cartridge Info");
                Wire(page.CartridgeInfoPopUpOpenBtn, page.OpenCartridgeInfoPopUp);
                string cartridge = Settings + "/Cartridge Popup";
                page.CartridgeInfoPopUp = Ui(cartridge);
                page.CartridgeNameText = Txt(cartridge + "/Name");
                page.CartridgeSKUText = Txt(cartridge + "/SKU");
                page.CartridgeFillDateText = Txt(cartridge + "/Fill Date");
                page.CartridgeBestByText = Txt(cartridge + "/Best By");
                // The gauge area is a direct child of Settings, not of the cartridge pop-up.
                page.FuelGaugeArea = Ui(Settings + "/Channel Gauges");
                page.CartridgeInfoPopUpCloseBtn = Ui<Button>(cartridge + "/Close Cartridge");
                Wire(page.CartridgeInfoPopUpCloseBtn, page.CloseCartridgeInfoPopUp);
                // Fuel Gauge template. Its Gauge image uses the Filled type, so fillAmount
                // controls how much of it is drawn.
                GameObject gauge = Ui(Prefabs + "/Fuel Gauge");
                Ui<Image>(Prefabs + "/Fuel Gauge/Gauge").type = Image.Type.Filled;
                Txt(Prefabs + "/Fuel Gauge/Name");
                page.CartridgeChannelFuelGaugePrefab = gauge;
                Wire(Ui<Button>(Settings + "/Rename Device"), page.OpenRenameDevicePopup);
                Wire(Ui<Button>(Settings + "/Scent Debug"), page.OpenScentDebugPanel);
                page.ScentDebugPanel = Ui(Settings + "/Scent Debug Panel");
                var grid = Ui<ScentChannelGridUI>(Settings + "/Scent Debug Panel/Grid");
                // The grid is told not to add an exit button; the panel's own Close Scent Debug
                // button closes it.
                grid.addExitButton = false;
                // The Global Intensity template slider is handed to the grid, not stored on the
                // page.
                GameObject intensity = Ui(Prefabs + "/Global Intensity", typeof(Slider));
                Txt(Prefabs + "/Global Intensity/Tube Name Text");
                grid.globalIntensitySliderPrefab = intensity;
                Wire(Ui<Button>(Settings + "/Scent Debug Panel/Close Scent Debug"), page.CloseScentDebugPanel);
                // Settings opens and closes by toggling the page's GameObject directly, without
                // going through SettingsPage methods.
                Wire(Ui<Button>("Canvas/Home/Open Settings"), () => page.gameObject.SetActive(true));
                Wire(Ui<Button>(Settings + "/Close Settings"), () => page.gameObject.SetActive(false));
                // Hidden after wiring. page.gameObject comes last, so the whole page starts hidden
                // until Open Settings is clicked.
                foreach (GameObject hidden in new[] { page.ErrorDisplayPopUp, page.DevModePopUp, page.CartridgeInfoPopUp, page.ScentDebugPanel, page.gameObject })
                {
                    hidden.SetActive(false);
                }
            }

            /// <summary>
            /// The LoginManager's public fields get the two inputs, both buttons, the feedback
            /// label and the form container. No buttons are wired here.
            /// </summary>
            private static void BuildAccount()
            {
                const string login = "Canvas/Account";
                var manager = Ui<LoginManager>(login);
                manager.usernameField = Input(login + "/Username");
                manager.passwordField = Input(login + "/Password");
                manager.loginButton = Ui<Button>(login + "/Sign In");
                Txt(login + "/Sign In/Text", "Sign In");
                manager.createAccountButton = Ui<Button>(login + "/Create Account");
                Txt(login + "/Create Account/Text", "Create Account");
                manager.feedbackText = Txt(login + "/Feedback");
                manager.formContainer = Ui(login + "/Form").transform;
                // The Welcome label is the only entry in the list of objects hidden for account
                // creation.
                manager.GameObjectsToHideForAccountCreation = new List<GameObject> { Txt(login + "/Welcome", "Welcome back").gameObject };
            }

            private static void BuildIntro()
            {
                const string intro = "Canvas/Intro";
                var flow = Ui<IntroFlow>(intro);
                var pages = new GameObject[3];
                // texts has the same length as pages (3), so texts[i] lines up with each page. For
                // example, i = 2 makes "Page 3" with the third text.
                string[] texts = { "Welcome to Quarira Studio", "Put scents on your media's timeline", "Save and share your scenes" };
                for (int i = 0; i < pages.Length; i++)
                {
                    pages[i] = Ui(intro + "/Page " + (i + 1));
                    Txt(intro + "/Page " + (i + 1) + "/Text", texts[i]);
                }

                // pages is assigned as a whole array in page order. Next and Previous are stored
                // on the flow but not wired here.
                Set(flow, "pages", pages);
                Set(flow, "nextButton", Ui<Button>(intro + "/Next"));
                Set(flow, "prevButton", Ui<Button>(intro + "/Previous"));
            }

            // Prefab assets (inactive root "Prefabs"): the rows and blocks the scripts clone.
            private static GameObject VideoRowPrefab()
            {
                string row = Prefabs + "/Video Row";
                var preview = Ui<MediaLibraryVideoPreview>(row);
                Set(preview, "thumbnailImage", Ui<Image>(row + "/Thumbnail"));
                Set(preview, "videoTitle", Txt(row + "/Title"));
                Set(preview, "videoDuration", Txt(row + "/Duration"));
                Set(preview, "addToSceneButton", Ui<Button>(row + "/Add Video"));
                return preview.gameObject;
            }

            /// <summary>
            /// Unlike video rows, audio rows have no thumbnail but add a separate preview button.
            /// </summary>
            private static GameObject AudioRowPrefab()
            {
                string row = Prefabs + "/Audio Row";
                var preview = Ui<MediaLibraryAudioPreview>(row);
                Set(preview, "audioTitle", Txt(row + "/Title"));
                Set(preview, "audioDuration", Txt(row + "/Duration"));
                Set(preview, "addToSceneButton", Ui<Button>(row + "/Add Audio"));
                Set(preview, "previewAudioButton", Ui<Button>(row + "/Preview Audio"));
                return preview.gameObject;
            }

            private static GameObject SceneCardPrefab()
            {
                string card = Prefabs + "/Scene Card";
                var preview = Ui<ScenePreview>(card);
                // Pairs field names with child names. ("titleText", "Title") becomes Set(preview,
                // "titleText", Txt(card + "/Title")), and the other four pairs follow the same
                // rule.
                foreach ((string field, string name) in new[] { ("titleText", "Title"), ("categoryText", "Category"), ("durationText", "Duration"), ("dateText", "Date"), ("usernameText", "User") })
                {
                    Set(preview, field, Txt(card + "/" + name));
                }

                Set(preview, "thumbnailImage", Ui<Image>(card + "/Thumbnail"));
                Set(preview, "userIconImage", Ui<Image>(card + "/User Icon"));
                Set(preview, "previewButton", Ui<Button>(card + "/Play Scene"));
                // The bookmark button carries a BrandedBookmarkButton. Its two state labels are
                // stored as GameObjects, and the card keeps both the Button and the
                // BrandedBookmarkButton.
                var bookmark = Ui(card + "/Bookmark", typeof(Button), typeof(BrandedBookmarkButton));
                Set(bookmark.GetComponent<BrandedBookmarkButton>(), "bookmarkedIcon", Txt(card + "/Bookmark/Bookmarked", "Bookmarked").gameObject);
                Set(bookmark.GetComponent<BrandedBookmarkButton>(), "notBookmarkedIcon", Txt(card + "/Bookmark/Not Bookmarked", "Bookmark").gameObject);
                Set(preview, "bookmarkButton", bookmark.GetComponent<Button>());
                Set(preview, "bookmarkIcon", bookmark.GetComponent<BrandedBookmarkButton>());
                string actions = card + "/User Actions";
                Set(preview, "userSceneActions", Ui(actions));
                Set(preview, "editButton", Ui<Button>(actions + "/Edit Scene"));
                Set(preview, "exportButton", Ui<Button>(actions + "/Export Scene"));
                Set(preview, "deleteButton", Ui<Button>(actions + "/Delete Scene"));
                // PublishButton points back at its own card through "preview". It shares the Edit
                // Scene button, text and icon with the card, which also stores that button as
                // editButton.
                var publish = Ui(actions + "/Publish", typeof(Button), typeof(PublishButton)).GetComponent<PublishButton>();
                Set(publish, "preview", preview);
                Set(publish, "buttonText", Txt(actions + "/Publish/Text", "PUBLISH"));
                Set(publish, "editText", Txt(actions + "/Edit Scene/Text", "EDIT"));
                Set(publish, "editButton", Ui<Button>(actions + "/Edit Scene"));
                Set(publish, "publishSprite", Ui<Image>(actions + "/Publish/Icon"));
                Set(publish, "editSprite", Ui<Image>(actions + "/Edit Scene/Icon"));
                Set(publish, "inactiveColor", Color.gray);
                return preview.gameObject;
            }

            private static GameObject UserScentRowPrefab()
            {
                string row = Prefabs + "/User Scent Row";
                var preview = Ui<UserScentLibraryPreview>(row);
                Set(preview, "scentName", Txt(row + "/Name"));
                Set(preview, "previewButton", Ui<Button>(row + "/Preview User Scent"));
                Set(preview, "deleteButton", Ui<Button>(row + "/Delete User Scent"));
                Set(preview, "addButton", Ui<Button>(row + "/Use User Scent"));
                Set(preview, "editButton", Ui<Button>(row + "/Edit User Scent"));
                // StatusIcons builds the play/playing pair under this row's Status child.
                Set(preview, "playbackStatusUIHandler", StatusIcons(row));
                return preview.gameObject;
            }

            private static GameObject MyScentRowPrefab(ImportCSV import)
            {
                string row = Prefabs + "/My Scent Row";
                var preview = Ui<MyScentPreview>(row);
                Set(preview, "scentName", Txt(row + "/Name"));
                Set(preview, "shareButton", Ui<Button>(row + "/Share Scent"));
                Set(preview, "openScentButton", Ui<Button>(row + "/Open Scent"));
                Set(preview, "previewScentButton", Ui<Button>(row + "/Preview My Scent"));
                Set(preview, "previewStatusIconHandler", StatusIcons(row));
                // My Scent rows keep the ImportCSV instance from Build as their csvHandler.
                Set(preview, "csvHandler", import);
                return preview.gameObject;
            }

            private static GameObject SelderexScentRowPrefab()
            {
                string row = Prefabs + "/SELDEREX Scent Row";
                var preview = Ui<SelderexLibraryScentPreivew>(row);
                Set(preview, "scentName", Txt(row + "/Name"));
                Set(preview, "previewButton", Ui<Button>(row + "/Preview Preset"));
                Set(preview, "addButton", Ui<Button>(row + "/Add Preset"));
                // The third row type built on StatusIcons; all three put it under their own
                // "/Status" path.
                Set(preview, "playbackStatusUIHandler", StatusIcons(row));
                return preview.gameObject;
            }

            private static PlaybackStatusUIHandler StatusIcons(string row)
            {
                // Both icons are labels. Only Playing is deactivated here.
                var status = Ui<PlaybackStatusUIHandler>(row + "/Status");
                Set(status, "playIcon", Txt(row + "/Status/Play", "play").gameObject);
                Set(status, "playingIcon", Txt(row + "/Status/Playing", "playing").gameObject);
                Ui(row + "/Status/Playing").SetActive(false);
                return status;
            }

            private static ScentBlock ScentBlockPrefab()
            {
                // The scent track's block template: a name label and a background image.
                var block = Ui<ScentBlock>(Prefabs + "/Scent Block");
                Set(block, "nameText", Txt(Prefabs + "/Scent Block/Name"));
                Set(block, "background", Ui<Image>(Prefabs + "/Scent Block/Background"));
                return block;
            }

            private static TimelineDot DotPrefab()
            {
                var dot = Ui<TimelineDot>(Prefabs + "/Timeline Dot");
                Set(dot, "dotImage", Ui<Image>(Prefabs + "/Timeline Dot/Dot"));
                Set(dot, "timestampText", Txt(Prefabs + "/Timeline Dot/Time"));
                return dot;
            }

            private static MediaThumbnail ThumbnailPrefab()
            {
                var thumbnail = Ui<MediaThumbnail>(Prefabs + "/Media Thumbnail");
                // The thumbnail has separate images for video frames and the audio wave.
                Set(thumbnail, "videoImage", Ui(Prefabs + "/Media Thumbnail/Video Frame", typeof(Image)));
                Set(thumbnail, "audioImage", Ui(Prefabs + "/Media Thumbnail/Audio Wave", typeof(Image)));
                return thumbnail;
            }

            private static ScrollRect ScrollWithBar(string path)
            {
                // Shared by the dots and the thumbnails: the horizontal scrollbar comes from
                // path/Scrollbar and the content from path/Content. The cast throws
                // InvalidCastException if that transform is not a RectTransform.
                var scroll = Ui<ScrollRect>(path);
                scroll.horizontalScrollbar = Ui<Scrollbar>(path + "/Scrollbar");
                scroll.content = (RectTransform)Ui(path + "/Content").transform;
                return scroll;
            }

            private static TextMeshProUGUI Txt(string path, string text = "")
            {
                // Sets the label's text. Callers that omit the text argument leave it at the
                // default.
                var label = Ui<TextMeshProUGUI>(path);
                label.text = text;
                return label;
            }

            private static TMP_InputField Input(string path)
            {
                // Connects the input field to its Placeholder and Text children, the two graphics
                // TMP_InputField uses for the hint and the typed text.
                var field = Ui<TMP_InputField>(path);
                field.placeholder = Ui<TextMeshProUGUI>(path + "/Placeholder");
                field.textComponent = Ui<TextMeshProUGUI>(path + "/Text");
                return field;
            }

            // The scene's persistent listeners of a button (its On Click list in the inspector).
            private static void Wire(Button button, params UnityAction[] calls)
            {
                // Each call becomes its own listener, added in argument order. An empty call list
                // adds nothing.
                foreach (UnityAction call in calls)
                {
                    button.onClick.AddListener(call);
                }
            }

            private static void UIManagerField(string field, GameObject value)
            {
                // Shorthand for Set on the UIManager singleton, used by BuildEditor.
                Set(Singleton<UIManager>.Instance, field, value);
            }

            // Sets a [SerializeField] (or public) field, as the scene file does for the component's inspector values.
            private static void Set(object target, string field, object value)
            {
                FieldInfo info = null;
                // Walks from the runtime type up through BaseType and stops at the first type that
                // declares the field. The walk is needed because GetField on a derived type does
                // not return private fields declared in a base class.
                for (Type type = target.GetType(); type != null && info == null; type = type.BaseType)
                {
                    info = type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                }

                if (info == null)
                {
                    // A misspelled or renamed field fails here with a MissingFieldException that
                    // names the type and the field, instead of being skipped.
                    throw new MissingFieldException(target.GetType().Name, field);
                }

                // SetValue throws ArgumentException when the value's type cannot be stored in the
                // field. Null is accepted for reference-type fields.
                info.SetValue(target, value);
            }
        }
    }
}
