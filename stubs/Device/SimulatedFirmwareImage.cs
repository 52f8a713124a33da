// Stand-in data: the simulated ION firmware file, laid out as an MCUboot image so that the device can read its version.
// Layout (little-endian, as MCUboot's image header and TLVs): a 32-byte header (magic 0x96f3b83d, load address,
// header size 32, protected TLV size 0, body size, flags, version major u8 / minor u8 / revision u16 / build u32,
// padding), the body, then the TLV area (info magic 0x6907, total size; one SHA-256 TLV, type 0x10, over header + body).
// The version string is "major.minor.revision", as the device reports it.
using System;
using System.Security.Cryptography;

namespace Quarira.Stubs.Device
{
    public static class SimulatedFirmwareImage
    {
        public const uint Magic = 0x96f3b83d;
        private const int HeaderSize = 32;
        private const ushort TlvInfoMagic = 0x6907;
        private const ushort TlvSha256 = 0x10;

        /// <summary>A firmware file carrying the version "M.m.r"; the body is filler derived from the version.</summary>
        public static byte[] Build(string version, int bodyLength = 4096)
        {
            string[] parts = version.Split('.');
            byte major = parts.Length > 0 ? byte.Parse(parts[0]) : (byte)0;
            byte minor = parts.Length > 1 ? byte.Parse(parts[1]) : (byte)0;
            ushort revision = parts.Length > 2 ? ushort.Parse(parts[2]) : (ushort)0;

            byte[] image = new byte[HeaderSize + bodyLength + 4 + 4 + 32];
            BitConverter.TryWriteBytes(image.AsSpan(0), Magic);
            BitConverter.TryWriteBytes(image.AsSpan(8), (ushort)HeaderSize);
            BitConverter.TryWriteBytes(image.AsSpan(12), (uint)bodyLength);
            image[20] = major;
            image[21] = minor;
            BitConverter.TryWriteBytes(image.AsSpan(22), revision);
            new Random((major << 24) | (minor << 16) | revision).NextBytes(image.AsSpan(HeaderSize, bodyLength));

            int tlv = HeaderSize + bodyLength;
            BitConverter.TryWriteBytes(image.AsSpan(tlv), TlvInfoMagic);
            BitConverter.TryWriteBytes(image.AsSpan(tlv + 2), (ushort)(4 + 4 + 32));
            BitConverter.TryWriteBytes(image.AsSpan(tlv + 4), TlvSha256);
            BitConverter.TryWriteBytes(image.AsSpan(tlv + 6), (ushort)32);
            SHA256.HashData(image.AsSpan(0, tlv)).CopyTo(image.AsSpan(tlv + 8));
            return image;
        }

        /// <summary>True when the bytes start with an MCUboot header and carry the body its header announces.</summary>
        public static bool TryRead(byte[] image, out string version, out byte[] hash)
        {
            version = null;
            hash = null;
            if (!HasMagic(image) || image.Length < HeaderSize)
            {
                return false;
            }

            int headerSize = BitConverter.ToUInt16(image, 8);
            long tlv = headerSize + (long)BitConverter.ToUInt32(image, 12);
            if (tlv > image.Length)
            {
                return false;
            }

            version = image[20] + "." + image[21] + "." + BitConverter.ToUInt16(image, 22);
            hash = FindSha256Tlv(image, (int)tlv) ?? SHA256.HashData(image);
            return true;
        }

        public static bool HasMagic(byte[] data)
        {
            return data != null && data.Length >= 4 && BitConverter.ToUInt32(data, 0) == Magic;
        }

        private static byte[] FindSha256Tlv(byte[] image, int position)
        {
            // An image whose TLV area opens with MCUboot's protected TLV block (magic 0x6908)
            // gives null here, so the whole file is hashed instead. MCUboot would step past that
            // block to the 0x6907 area.
            if (position + 4 > image.Length || BitConverter.ToUInt16(image, position) != TlvInfoMagic)
            {
                return null;
            }

            int end = Math.Min(image.Length, position + BitConverter.ToUInt16(image, position + 2));
            for (position += 4; position + 4 <= end; position += 4 + BitConverter.ToUInt16(image, position + 2))
            {
                if (BitConverter.ToUInt16(image, position) == TlvSha256 && position + 4 + 32 <= end)
                {
                    return image.AsSpan(position + 4, 32).ToArray();
                }
            }

            return null;
        }
    }
}
