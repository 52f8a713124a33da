/*
 * Resolves slash-separated paths against the visual trees of active UIDocuments, then either sends
 * a click to the element found or writes an indented listing of a tree. Find, ChildIndex and
 * AppendShown all skip elements whose display is None, so a "#n" index counts shown siblings only.
 * A "#n" printed by AppendShown therefore works as a later part of a path given to Find.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace Quarira.Host
{
    // The host's side of UI Toolkit: finds shown elements of the active UIDocuments by name (or "name/#index/..."),
    // clicks them as a pointer would, and lists them for the screen command.
    public static class UiToolkitView
    {
        public static bool Click(string path)
        {
            VisualElement target = Find(path);
            if (target == null)
            {
                // False only when Find gives null. True does not mean any handler reacted to the
                // event.
                return false;
            }

            target.SendEvent(ClickEvent.GetPooled());
            return true;
        }

        // The first shown element named like the path's first part; each further part is a child's name or "#index".
        public static VisualElement Find(string path)
        {
            // Example: "Menu/#2/Play" takes the first shown element named Menu, then its third
            // shown child, then that child's first shown child named Play.
            string[] parts = path.Split('/');
            // The documents are tried in the order returned. A path that fails partway in one
            // document falls through to the next, and the first full match wins.
            foreach (UIDocument document in Object.FindObjectsOfType<UIDocument>())
            {
                // The first part is searched depth-first, parents before their children, and
                // always by name, so "#n" is not read as an index here.
                VisualElement current = document.isActiveAndEnabled ? FindShown(document.rootVisualElement, parts[0]) : null;
                for (int i = 1; i < parts.Length && current != null; i++)
                {
                    // A name with no match (index -1) or an index out of range makes
                    // ElementAtOrDefault return null, which ends the walk for this document.
                    current = current.Children().Where(IsShown).ElementAtOrDefault(ChildIndex(current, parts[i]));
                }

                if (current != null)
                {
                    return current;
                }
            }

            return null;
        }

        private static int ChildIndex(VisualElement parent, string part)
        {
            List<VisualElement> children = parent.Children().Where(IsShown).ToList();
            // A part such as "#x", which does not parse as a number, is looked up as a literal
            // name.
            return part.StartsWith("#") && int.TryParse(part.Substring(1), out int index) ? index : children.FindIndex(child => child.name == part);
        }

        private static VisualElement FindShown(VisualElement element, string name)
        {
            if (element == null || !IsShown(element))
            {
                return null;
            }

            return element.name == name ? element : element.Children().Select(child => FindShown(child, name)).FirstOrDefault(found => found != null);
        }

        /// <summary>
        /// Reads only the inline style, so an element hidden by a stylesheet rule still counts as
        /// shown.
        /// </summary>
        private static bool IsShown(VisualElement element) => element.style.display.value != DisplayStyle.None;

        // The document's shown elements that have a name, a class, a text or some transparency, indented by depth.
        public static void Append(UIDocument document, int depth, StringBuilder output)
        {
            // Depth is the indentation of the root, which is printed with index 0.
            if (document.isActiveAndEnabled && document.rootVisualElement != null)
            {
                AppendShown(document.rootVisualElement, 0, depth, output);
            }
        }

        private static void AppendShown(VisualElement element, int index, int depth, StringBuilder output)
        {
            string text = (element as TextElement)?.text;
            string classes = string.Join(" ", element.GetClasses());
            float opacity = element.style.opacity.value;
            // An element with none of these is left out, but its shown children are still listed
            // at depth + 1. Indentation therefore follows tree depth, not the printed nesting.
            if (!string.IsNullOrEmpty(element.name) || classes.Length > 0 || !string.IsNullOrEmpty(text) || opacity < 1f)
            {
                // Example: at depth 3, a shown Button with no name, third among its siblings, with
                // class "big" and text "Go", prints as six spaces followed by: #2 (big): [button]
                // "Go".
                output.Append(' ', depth * 2).Append(string.IsNullOrEmpty(element.name) ? "#" + index : element.name);
                output.Append(classes.Length > 0 ? " (" + classes + ")" : string.Empty).Append(':');
                output.Append(element is Button ? " [button]" : string.Empty);
                output.Append(string.IsNullOrEmpty(text) ? string.Empty : " \"" + text + "\"");
                // With the invariant culture, an opacity of 0.333 prints as "0.33", always with a
                // dot.
                output.Append(opacity < 1f ? " [opacity " + opacity.ToString("0.##", CultureInfo.InvariantCulture) + "]" : string.Empty).Append('\n');
            }

            int childIndex = 0;
            foreach (VisualElement child in element.Children().Where(IsShown))
            {
                AppendShown(child, childIndex++, depth + 1, output);
            }
        }
    }
}
