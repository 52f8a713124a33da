// Stand-in for UnityEngine's ImageConversion (Unity does not run here): EncodeToPNG writes a real PNG of the texture's pixels.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        private static uint[] s_CrcTable;

        // 8-bit RGB for RGB24 textures, RGBA otherwise; rows from the top (Unity's row 0 is the bottom).
        public static byte[] EncodeToPNG(this Texture2D texture)
        {
            bool alpha = texture.format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;
            Color32[] pixels = texture.GetPixels32();
            var raw = new MemoryStream();
            using (var zlib = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + texture.width * channels];
                for (int y = texture.height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < texture.width; x++)
                    {
                        Color32 c = pixels[y * texture.width + x];
                        int i = 1 + x * channels;
                        row[i] = c.r;
                        row[i + 1] = c.g;
                        row[i + 2] = c.b;
                        if (alpha)
                        {
                            row[i + 3] = c.a;
                        }
                    }

                    zlib.Write(row, 0, row.Length);
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)texture.width);
            WriteBigEndian(header, 4, (uint)texture.height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(png, "IHDR", header);
            WriteChunk(png, "IDAT", raw.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            var lengthBytes = new byte[4];
            WriteBigEndian(lengthBytes, 0, (uint)data.Length);
            png.Write(lengthBytes);
            byte[] typeBytes = Encoding.ASCII.GetBytes(type);
            png.Write(typeBytes);
            png.Write(data);
            uint crc = Crc(Crc(0xFFFFFFFFu, typeBytes), data) ^ 0xFFFFFFFFu;
            var crcBytes = new byte[4];
            WriteBigEndian(crcBytes, 0, crc);
            png.Write(crcBytes);
        }

        private static uint Crc(uint crc, byte[] data)
        {
            if (s_CrcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                    {
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    }

                    table[n] = c;
                }

                s_CrcTable = table;
            }

            foreach (byte b in data)
            {
                crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }

            return crc;
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }
    }
}
