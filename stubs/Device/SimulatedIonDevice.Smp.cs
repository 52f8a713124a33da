// Stand-in for the ION device's firmware update: MCUboot's SMP (mcumgr) server on the SMP GATT characteristic.
// Frames: [op][flags][length BE16][group BE16][sequence][command id] + a CBOR map; answers go back as notifications
// with op+1 and the same group, sequence and id. Handled: image upload (group 1, id 1: off/data, plus len and sha
// with the first chunk, image optional), image state (group 1, id 0: hash + confirm) and reset (group 0, id 5).
// The upload goes into the secondary slot; the first chunk must start with an MCUboot header (SimulatedFirmwareImage).
// After a confirmed image, a reset drops the BLE connection and the device comes back on the image's version.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using PeterO.Cbor;
using UnityEngine;

namespace Quarira.Stubs.Device
{
    public sealed partial class SimulatedIonDevice
    {
        private const int SmpHeaderSize = 8;
        private const byte SmpOpWrite = 2;
        private const int SmpGroupOs = 0;
        private const int SmpGroupImage = 1;
        private const int SmpOsReset = 5;
        private const int SmpImageState = 0;
        private const int SmpImageUpload = 1;
        private const int SmpOk = 0;
        private const int SmpNoMemory = 2;
        private const int SmpInvalid = 3;
        private const int SmpNotFound = 5;
        private const int SmpNotSupported = 8;

        private readonly object _smpGate = new object();
        private byte[] _upload;
        private int _uploadOffset;
        private byte[] _uploadSha;
        private byte[] _secondarySlot;
        private bool _swapPending;

        /// <summary>The secondary slot's size: a larger image is refused.</summary>
        public int FirmwareSlotBytes = 256 * 1024;

        public int RestartDelayMs = 100;

        /// <summary>The last image received completely (secondary slot), or null.</summary>
        public byte[] ReceivedFirmwareImage
        {
            get
            {
                lock (_smpGate)
                {
                    return (byte[])_secondarySlot?.Clone();
                }
            }
        }

        internal void HandleSmpWrite(byte[] frame, IonBleLink link)
        {
            if (!Responsive || frame.Length < SmpHeaderSize)
            {
                return;
            }

            int group = (frame[4] << 8) | frame[5];
            int command = frame[7];
            CBORObject request;
            try
            {
                request = CBORObject.DecodeFromBytes(frame.Skip(SmpHeaderSize).ToArray());
            }
            catch (CBORException)
            {
                ReplySmp(link, frame, Map(SmpInvalid));
                return;
            }

            if (frame[0] != SmpOpWrite)
            {
                ReplySmp(link, frame, Map(SmpNotSupported));
            }
            else if (group == SmpGroupImage && command == SmpImageUpload)
            {
                ReplySmp(link, frame, ReceiveChunk(request));
            }
            else if (group == SmpGroupImage && command == SmpImageState)
            {
                ReplySmp(link, frame, MarkForSwap(request));
            }
            else if (group == SmpGroupOs && command == SmpOsReset)
            {
                ReplySmp(link, frame, Map(SmpOk));
                Task.Delay(RestartDelayMs).ContinueWith(_ => Restart());
            }
            else
            {
                ReplySmp(link, frame, Map(SmpNotSupported));
            }
        }

        private CBORObject ReceiveChunk(CBORObject request)
        {
            lock (_smpGate)
            {
                int offset = request.ContainsKey("off") ? request["off"].AsInt32() : -1;
                byte[] data = request.ContainsKey("data") ? request["data"].GetByteString() : null;
                if (offset < 0 || data == null)
                {
                    return Map(SmpInvalid);
                }

                if (offset == 0)
                {
                    int length = request.ContainsKey("len") ? request["len"].AsInt32() : -1;
                    if (length <= 0 || !SimulatedFirmwareImage.HasMagic(data))
                    {
                        return Map(SmpInvalid);
                    }

                    if (length > FirmwareSlotBytes)
                    {
                        return Map(SmpNoMemory);
                    }

                    _upload = new byte[length];
                    _uploadOffset = 0;
                    _uploadSha = request.ContainsKey("sha") ? request["sha"].GetByteString() : null;
                    _swapPending = false;
                }

                if (_upload == null)
                {
                    return Map(SmpInvalid);
                }

                // A chunk for another offset (e.g. sent again) is not stored; the answer names the offset wanted.
                if (offset == _uploadOffset)
                {
                    if (offset + data.Length > _upload.Length)
                    {
                        return Map(SmpInvalid);
                    }

                    Array.Copy(data, 0, _upload, offset, data.Length);
                    _uploadOffset += data.Length;
                }

                CBORObject answer = Map(SmpOk).Add("off", _uploadOffset);
                if (_uploadOffset == _upload.Length)
                {
                    bool intact = _uploadSha == null || SHA256.HashData(_upload).AsSpan().StartsWith(_uploadSha);
                    if (!intact || !SimulatedFirmwareImage.TryRead(_upload, out string version, out _))
                    {
                        _upload = null;
                        return Map(SmpInvalid);
                    }

                    _secondarySlot = _upload;
                    _upload = null;
                    UnityHost.Print("device: received firmware " + version + " (" + _secondarySlot.Length + " bytes)");
                }

                return answer;
            }
        }

        private CBORObject MarkForSwap(CBORObject request)
        {
            lock (_smpGate)
            {
                byte[] hash = request.ContainsKey("hash") ? request["hash"].GetByteString() : null;
                if (_secondarySlot == null || hash == null ||
                    !SimulatedFirmwareImage.TryRead(_secondarySlot, out _, out byte[] imageHash) ||
                    !imageHash.AsSpan().SequenceEqual(hash))
                {
                    return Map(SmpNotFound);
                }

                _swapPending = true;
                return Map(SmpOk);
            }
        }

        // The reboot: every BLE connection drops; MCUboot boots the confirmed image if there is one.
        private void Restart()
        {
            foreach (IonLink link in Links().OfType<IonBleLink>())
            {
                link.Lose();
                Detach(link);
            }

            lock (_smpGate)
            {
                if (_swapPending && SimulatedFirmwareImage.TryRead(_secondarySlot, out string version, out _))
                {
                    FirmwareVersion = version;
                }
                _swapPending = false;
            }

            SaveFlash();
            UnityHost.Print("device: restarted on firmware " + FirmwareVersion);
        }

        private static CBORObject Map(int rc)
        {
            return CBORObject.NewOrderedMap().Add("rc", rc);
        }

        private static void ReplySmp(IonBleLink link, byte[] request, CBORObject body)
        {
            byte[] payload = body.EncodeToBytes();
            byte[] frame = new byte[SmpHeaderSize + payload.Length];
            frame[0] = (byte)(request[0] + 1);
            frame[2] = (byte)(payload.Length >> 8);
            frame[3] = (byte)payload.Length;
            Array.Copy(request, 4, frame, 4, 4);
            Array.Copy(payload, 0, frame, SmpHeaderSize, payload.Length);
            link.SendSmp(frame);
        }
    }
}
