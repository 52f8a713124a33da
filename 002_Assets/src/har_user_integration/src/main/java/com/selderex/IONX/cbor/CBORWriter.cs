/*
 * Encodes the CBOR maps for image upload, image confirm and reset requests; each method returns
 * only the encoded map, and no header is added here.
 */
using System;
using PeterO.Cbor;
using UnityEngine;


internal static class CBORWriter
{

    public static byte[] BuildImageUploadRequest(int offset, byte[] chunk, int totalFirmwareSize, byte[] fullImageHash, int imageSlot = 1, bool verboseLogging = false)
    {
        // Create the CBOR object map
        var map = CBORObject.NewOrderedMap();
        map.Add("data", CBORObject.FromByteArray(chunk));

        // Only the chunk at offset 0 carries the total image length and the full-image hash; later
        // chunks send just data and off.
        if (offset == 0)
        {
            // Include additional fields when offset == 0
            map.Add("len", totalFirmwareSize);
            map.Add("sha", CBORObject.FromByteArray(fullImageHash));
        }

        // Include offset regardless of offset == 0 or not
        map.Add("off", offset);

        // Encode the data
        var encodedBuffer = map.EncodeToBytes(new PeterO.Cbor.CBOREncodeOptions("canonical=false,ctap2canonical=false"));

        if (verboseLogging)
        {
            Debug.Log(BitConverter.ToString(encodedBuffer));
        }

        return encodedBuffer;
    }

    public static byte[] BuildImageConfirmRequest(byte[] newHash)
    {
        var map = CBORObject.NewMap();

        map.Add("confirm", true);
        map.Add("hash", newHash);

        return map.EncodeToBytes();
    }

    public static byte[] BuildResetRequest()
    {
        // The reset body is an empty CBOR map, which encodes as a single byte.
        var map = CBORObject.NewMap();

        return map.EncodeToBytes();
    }

    public static byte[] BuildImageConfirmFalseRequest(byte[] oldHash)
    {
        var map = CBORObject.NewMap();

        map.Add("confirm", false);
        map.Add("hash", oldHash);

        return map.EncodeToBytes();
    }
}
