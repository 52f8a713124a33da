// Stand-in for CBORObject.FromByteArray of the newer PeterO.Cbor sources the first commit was written against (the NuGet release, 4.5.5, lacks it).
namespace PeterO.Cbor
{
    public static class CBORObjectByteArray
    {
        extension(CBORObject)
        {
            // A CBOR byte string holding a copy of the bytes.
            public static CBORObject FromByteArray(byte[] bytes)
            {
                return CBORObject.FromObject(bytes);
            }
        }
    }
}
