/*
 * Parses a firmware file into two 0xFF-filled 50000-byte buffers, runtime and bootloader, from a
 * sequence of address/value records. Each record has a 4-byte header whose first two bytes are an
 * address in machine byte order, followed by a 2-byte field whose second byte, XORed with 0x51, is
 * the stored value. The runtime section comes first and the bootloader section follows it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elvelio.Cubloc.Download
{
    class FirmwareFile
    {
        private readonly IEnumerable<byte> _runtime;
        private readonly IEnumerable<byte> _bootloader;
        private readonly uint _runtimeSize;
        private readonly uint _bootloaderSize;

        public static FirmwareFile Read(Stream stream)
        {
            byte[] firmwareRuntime = Enumerable.Repeat((byte)0xff, 50000).ToArray();

            int runtimeSize;
            int index = 0;
            IEnumerable<byte> bytes;

            while (true)
            {
                bytes = stream.ReadBytes(4);
                // A header whose address high byte exceeds 0xFB, meaning address 0xFC00 or above,
                // ends the runtime section; that header's data is read as the first bootloader
                // byte.
                if (bytes.ElementAt(1) > 0xFB)
                    break;

                index = BitConverter.ToUInt16(bytes.Take(2).ToArray(), 0);
                bytes = stream.ReadBytes(2);
                firmwareRuntime[index] = Convert.ToByte(bytes.ElementAt(1) ^ 0x51);
            }

            // One past the address of the last runtime record read; if the very first header ends
            // the section, this is 1.
            runtimeSize = index + 1;
            byte[] bootloader = Enumerable.Repeat((byte)0xff, 50000).ToArray();

            // Seeding 64512 puts the first bootloader byte at offset 0 whatever its header said.
            // Later addresses are shifted down by 0xFC00, so 0xFC10 goes to bootloader[0x10], and
            // address 0xFFFF ends the file.
            index = 64512;
            do
            {
                index -= 64512;
                bytes = stream.ReadBytes(2);
                bootloader[index] = Convert.ToByte(bytes.ElementAt(1) ^ 0x51);
                bytes = stream.ReadBytes(4);
                index = BitConverter.ToUInt16(bytes.Take(2).ToArray(), 0);
            }
            while (index != 0xFFFF);

            return new FirmwareFile(firmwareRuntime, Convert.ToUInt32(runtimeSize), bootloader);
        }

        private FirmwareFile(IEnumerable<byte> runtime, uint runtimeSize, IEnumerable<byte> bootloader)
        {
            _runtime = runtime;
            _bootloader = bootloader;
            _runtimeSize = runtimeSize;
            // Fixed at 1024, matching the four 256-byte pages the downloader sends.
            _bootloaderSize = 1024;
        }

        public IEnumerable<byte> Runtime { get { return _runtime; } }
        public IEnumerable<byte> BootLoader { get { return _bootloader; } }
        public uint RuntimeSize { get { return _runtimeSize; } }
        public uint BootloaderSize { get { return _bootloaderSize; } }
    }
}
