/*
 * Decodes device replies made of an 8-byte header followed by a CBOR map, returning the result
 * code, an error text and, for image uploads, the offset. The codes -1 (reply missing or too
 * short) and -2 (CBOR decode failed) are produced here, not by the device.
 */
using System;
using PeterO.Cbor;
using UnityEngine;

internal static class CBORReader
{
    public static (int rc, int offset, string error) ParseImageUploadResponse(byte[] response)
    {
        if (response == null || response.Length < 8)
        {
            return (-1, 0, "Empty or invalid SMP response.");
        }

        // 8 bytes smp header
        var payload = new byte[response.Length - 8];
        // Only the bytes after the header go to the decoder; a 10-byte reply yields a 2-byte
        // payload.
        Array.Copy(response, 8, payload, 0, payload.Length);

        CBORObject cbor;
        try
        {
            cbor = CBORObject.DecodeFromBytes(payload);
        }
        catch (Exception ex)
        {
            return (-2, 0, $"CBOR decode error: {ex.Message}");
        }

        // A missing rc becomes -9999, so an upload reply without a result code never reads as 0; a
        // missing off reads as 0.
        int rc = (int)(cbor.ContainsKey("rc") ? cbor["rc"].AsInt32() : -9999);
        int off = (int)(cbor.ContainsKey("off") ? cbor["off"].AsInt32() : 0);

        string error = "";
        if (cbor.ContainsKey("err"))
        {
            // An err value that is not text, such as an integer, is kept as its CBOR string form.
            error = cbor["err"].Type == CBORType.TextString ? cbor["err"].AsString() : cbor["err"].ToString();
        }
        else if (cbor.ContainsKey("errmsg"))
        {
            error = cbor["errmsg"].AsString();
        }

        // Guarantees a non-empty error whenever rc is non-zero; rc=3 with no message gives "SMP
        // returned error rc=3".
        if (rc != 0 && string.IsNullOrEmpty(error))
        {
            error = $"SMP returned error rc={rc}";
        }

        return (rc, off, error);
    }

    public static (int rc, string error) ParseSimpleResponse(byte[] response)
    {
        if (response == null || response.Length < 8)
        {
            return (-1, "Empty or invalid SMP response.");
        }

        // 8 bytes smp header
        var payload = new byte[response.Length - 8];
        Array.Copy(response, 8, payload, 0, payload.Length);

        CBORObject cbor;
        try
        {
            cbor = CBORObject.DecodeFromBytes(payload);
        }
        catch (Exception ex)
        {
            return (-2, $"CBOR decode error: {ex.Message}");
        }

        // Unlike the upload parser, a missing rc counts as 0, so an empty map reads as success
        // with no error text.
        int rc = (int)(cbor.ContainsKey("rc") ? cbor["rc"].AsInt32() : 0);

        string error = "";
        if (cbor.ContainsKey("err"))
        {
            error = cbor["err"].Type == CBORType.TextString ? cbor["err"].AsString() : cbor["err"].ToString();
        }
        else if (cbor.ContainsKey("errmsg"))
        {
            error = cbor["errmsg"].AsString();
        }

        if (rc != 0 && string.IsNullOrEmpty(error))
        {
            error = $"SMP returned error rc={rc}";
        }

        return (rc, error);
    }
}
