// Stand-in for UnityEngine.UIElements' VisualElement (Unity does not run here): a tree of named elements with class
// lists, inline style values and event callbacks; there is no layout or drawing.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class VisualElement
    {
        private readonly List<VisualElement> m_Children = new List<VisualElement>();
        private readonly List<string> m_Classes = new List<string>();
        private readonly List<KeyValuePair<Type, Delegate>> m_Callbacks = new List<KeyValuePair<Type, Delegate>>();
        private readonly InlineStyle m_Style = new InlineStyle();
        private Scheduler m_Scheduler;
        internal IPanel m_Panel;

        public string name { get; set; }

        public VisualElement parent { get; private set; }

        public PickingMode pickingMode { get; set; }

        public IStyle style => m_Style;

        public IPanel panel => parent != null ? parent.panel : m_Panel;

        public IVisualElementScheduler schedule => m_Scheduler ?? (m_Scheduler = new Scheduler());

        // Where Add puts children (a ScrollView's content).
        public virtual VisualElement contentContainer => this;

        public int childCount => contentContainer.m_Children.Count;

        public VisualElement this[int index] => contentContainer.m_Children[index];

        public IEnumerable<string> GetClasses() => m_Classes.ToArray();

        public void Add(VisualElement child) => contentContainer.HierarchyAdd(child);

        internal void HierarchyAdd(VisualElement child)
        {
            child.parent?.m_Children.Remove(child);
            child.parent = this;
            m_Children.Add(child);
        }

        public void Remove(VisualElement element)
        {
            if (!contentContainer.m_Children.Remove(element))
            {
                throw new ArgumentException("This VisualElement is not my child");
            }

            element.parent = null;
        }

        public void Clear()
        {
            foreach (VisualElement child in contentContainer.m_Children)
            {
                child.parent = null;
            }

            contentContainer.m_Children.Clear();
        }

        public IEnumerable<VisualElement> Children() => contentContainer.m_Children.ToArray();

        public void AddToClassList(string className)
        {
            if (!m_Classes.Contains(className))
            {
                m_Classes.Add(className);
            }
        }

        public void RemoveFromClassList(string className) => m_Classes.Remove(className);

        public bool ClassListContains(string cls) => m_Classes.Contains(cls);

        // The first element of the tree (this one included, depth first) with that name and class; either may be null.
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        public T Q<T>(string name = null, string className = null) where T : VisualElement
        {
            if (this is T match && (name == null || this.name == name) && (className == null || ClassListContains(className)))
            {
                return match;
            }

            foreach (VisualElement child in m_Children)
            {
                T found = child.Q<T>(name, className);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            // A callback registered twice is added twice and runs twice, while Unity keeps only
            // the first registration.
            m_Callbacks.Add(new KeyValuePair<Type, Delegate>(typeof(TEventType), callback));
        }

        // Delivers the event to this element's callbacks, then up through its parents (bubbling), then its default action.
        public void SendEvent(EventBase e)
        {
            e.target = this;
            for (VisualElement current = this; current != null && !e.isPropagationStopped; current = current.parent)
            {
                e.currentTarget = current;
                foreach (KeyValuePair<Type, Delegate> callback in current.m_Callbacks.ToArray())
                {
                    if (callback.Key == e.GetType())
                    {
                        callback.Value.DynamicInvoke(e);
                    }
                }
            }

            ExecuteDefaultAction(e);
        }

        protected virtual void ExecuteDefaultAction(EventBase evt)
        {
        }

        private sealed class Scheduler : IVisualElementScheduler
        {
            /// <summary>
            /// This returns null, so chaining calls such as StartingIn or Every on the result
            /// throws, while Unity returns a scheduled item that runs only while the element is in
            /// a panel.
            /// </summary>
            public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
            {
                PlayerLoop.Context.Post(_ => timerUpdateEvent(), null);
                return null;
            }
        }
    }
}
