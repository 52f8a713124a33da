/*
 * Logs a round trip of the integer 10000 through ByteHelper's three-byte conversion at startup.
 */
using UnityEngine;
using SELDEREX;
public class ByteTest : MonoBehaviour
{
    // Start is called before the first frame update
    void Start()
    {
        var bytes = ByteHelper.ConvertIntTo3Bytes(10000);
        Debug.Log(ByteHelper.CovertToReadableByteString(bytes));
        var testInt = ByteHelper.Convert3BytesToInt(bytes);
        Debug.Log(testInt);
        // Converting the decoded integer back to bytes lets the two logged byte strings be
        // compared directly.
        Debug.Log(ByteHelper.CovertToReadableByteString(ByteHelper.ConvertIntTo3Bytes(testInt)));
    }

}
