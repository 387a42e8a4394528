/*
 * Raised when the device's checksum after a program download differs from the host's byte sum;
 * both values are kept so the caller can report them.
 */
using System;

namespace Elvelio.Cubloc.Download
{
    public class ChecksumMismatchException : Exception
    {
        private readonly uint _hostChecksum;
        private readonly uint _deviceChecksum;

        internal ChecksumMismatchException(uint hostChecksum, uint deviceChecksum)
            :base("Checksum Mismatch")
        {
            _hostChecksum = hostChecksum;
            _deviceChecksum = deviceChecksum;
        }

        public uint HostChecksum { get { return _hostChecksum; } }
        public uint DeviceChecksum { get { return _deviceChecksum; } }
    }
}
