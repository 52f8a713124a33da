/*
 * Packs ints into the device's 3-byte big-endian form and back, and formats bytes as hex text for
 * logging.
 */
using System.Text;

namespace SELDEREX
{
    /// <summary>Conversions of the 3-byte big-endian numbers the device uses (burst counts, tMaxT, frequency).</summary>
    public static class ByteHelper
    {
        public static byte[] ConvertIntTo3Bytes(int value)
        {
            // Only the low 24 bits are kept, so negative values or values above 16777215 wrap.
            // Example: 70000 gives {0x01, 0x11, 0x70}.
            return new[] { (byte)((value >> 16) & 0xFF), (byte)((value >> 8) & 0xFF), (byte)(value & 0xFF) };
        }

        public static int Convert3BytesToInt(byte[] bytes)
        {
            // Null or short input gives 0. Bytes after the third are ignored.
            if (bytes == null || bytes.Length < 3)
            {
                return 0;
            }

            return bytes[0] << 16 | bytes[1] << 8 | bytes[2];
        }

        public static string CovertToReadableByteString(byte[] bytes)
        {
            if (bytes == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                // Example: {1, 255} gives "0x01 0xFF".
                sb.Append("0x").Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
