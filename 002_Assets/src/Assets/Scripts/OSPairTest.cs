using UnityEngine;
using SELDEREX;

public class OSPairTest : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        // Every device reported as found is connected to at once, with no filtering.
        ConnectionManager.instance.OnNewDeviceFound.AddListener((x) =>
        {
            ConnectionManager.instance.ConnectToDevice(x.nativeDeviceRef);
            Debug.Log("Connected Via OS Pairing");
        });
    }

    // Update is called once per frame
    void Update()
    {
        
    }
}
