// Stand-in for the Simple File Browser plug-in's FileBrowser (SimpleFileBrowser): its dialogs are answered by AnswerPath, set by the host or a test.
using System;
using System.Threading;
using UnityEngine;

namespace SimpleFileBrowser
{
    /// <summary>
    /// The dialogs here are answered from AnswerPath rather than by a person; on success Result
    /// always holds a single path.
    /// </summary>
    public static class FileBrowser
    {
        public enum PickMode
        {
            Files,
            Folders,
            FilesAndFolders
        }

        public delegate void OnSuccess(string[] paths);

        public delegate void OnCancel();

        // The path the next dialogs pick; null cancels them.
        public static string AnswerPath { get; set; }

        public static string[] Result { get; private set; }

        public static bool Success { get; private set; }

        public static bool IsOpen { get; private set; }

        public static string[] Filters { get; private set; } = Array.Empty<string>();

        public static bool ShowAllFilesFilter { get; private set; } = true;

        public static void SetFilters(bool showAllFilesFilter, params string[] filters)
        {
            ShowAllFilesFilter = showAllFilesFilter;
            Filters = filters ?? Array.Empty<string>();
        }

        /// <summary>
        /// This stub ignores pickMode, allowMultiSelection, initialPath, initialFilename and the
        /// button text, which the real plug-in applies in its dialog.
        /// </summary>
        public static bool ShowLoadDialog(OnSuccess onSuccess, OnCancel onCancel, PickMode pickMode = PickMode.Files, bool allowMultiSelection = false,
            string initialPath = null, string initialFilename = null, string title = "Load", string loadButtonText = "Select")
        {
            return Show(onSuccess, onCancel, title);
        }

        public static bool ShowSaveDialog(OnSuccess onSuccess, OnCancel onCancel, PickMode pickMode = PickMode.Files, bool allowMultiSelection = false,
            string initialPath = null, string initialFilename = null, string title = "Save", string saveButtonText = "Save")
        {
            return Show(onSuccess, onCancel, title);
        }

        // Opens the dialog; its answer arrives on the next frame, as when a person picks.
        private static bool Show(OnSuccess onSuccess, OnCancel onCancel, string title)
        {
            if (IsOpen)
            {
                return false;
            }

            IsOpen = true;
            string answer = AnswerPath;
            UnityHost.Print("file dialog: " + title + " -> " + (answer ?? "cancel"));
            void Answer(object unused)
            {
                IsOpen = false;
                Success = answer != null;
                Result = Success ? new[] { answer } : null;
                if (Success)
                {
                    onSuccess?.Invoke(Result);
                }
                else
                {
                    onCancel?.Invoke();
                }
            }

            if (SynchronizationContext.Current != null)
            {
                SynchronizationContext.Current.Post(Answer, null);
            }
            else
            {
                // With no synchronization context, this stub answers before Show returns, while
                // the real dialog waits for the user to pick.
                Answer(null);
            }

            return true;
        }
    }
}
