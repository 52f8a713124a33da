// Stand-in for UnityEngine.UIElements' scheduler (Unity does not run here): Execute runs the action on the next frame.
using System;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
    }
}
