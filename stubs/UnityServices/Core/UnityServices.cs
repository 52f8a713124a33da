// Stand-in for Unity Gaming Services' core (Unity.Services.Core): initialisation state, in process.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState
    {
        Uninitialized,
        Initializing,
        Initialized
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; } = ServicesInitializationState.Uninitialized;

        public static async Task InitializeAsync()
        {
            if (State == ServicesInitializationState.Initialized)
            {
                return;
            }

            State = ServicesInitializationState.Initializing;
            // Nothing is set up here; the state changes after a single yield.
            await Task.Yield();
            State = ServicesInitializationState.Initialized;
        }
    }
}
