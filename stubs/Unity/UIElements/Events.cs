// Stand-in for UnityEngine.UIElements' events (Unity does not run here): the event base types, ClickEvent and the callback delegate.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase : IDisposable
    {
        public VisualElement target { get; internal set; }

        public VisualElement currentTarget { get; internal set; }

        public bool isPropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        public void Dispose()
        {
        }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public sealed class ClickEvent : EventBase<ClickEvent>
    {
    }
}
