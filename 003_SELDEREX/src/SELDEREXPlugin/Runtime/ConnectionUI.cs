using UnityEngine;

namespace SELDEREX
{
    /// <summary>Shows that a device is connected and over which transport ("bluetooth" or "usb").</summary>
    public class ConnectionUI : MonoBehaviour
    {
        [SerializeField] private GameObject connectedIndicator;

        public string ConnectedTransport { get; private set; }

        public void Connected(string transport)
        {
            ConnectedTransport = transport;
            if (connectedIndicator != null)
            {
                connectedIndicator.SetActive(true);
            }
        }
    }
}
