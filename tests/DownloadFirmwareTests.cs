using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvelio.Cubloc.Download.Stubs;
using Xunit;

namespace Elvelio.Cubloc.Download.Tests
{
    public class DownloadFirmwareTests
    {
        static readonly byte[] _runtime = Enumerable.Range(0, 600).Select(i => (byte)(i * 3)).ToArray();
        /// <summary>
        /// The bootloader has 1023 bytes, one short of the 1024 from 0xFC00 to the end of the 64
        /// KiB image, so the last image byte stays 0xFF.
        /// </summary>
        static readonly byte[] _bootloader = Enumerable.Range(0, 1023).Select(i => (byte)(i * 5 + 1)).ToArray();

        /// <summary>
        /// A firmware file: one record a byte (address, 2 bytes, then 2 bytes whose second is the
        /// byte XOR 0x51), the runtime from 0, the bootloader from 0xFC00, and a 0xFFFF header that
        /// ends the file, so the bootloader's last byte is left erased.
        /// </summary>
        static MemoryStream FirmwareFile()
        {
            var file = new List<byte>();
            for (int i = 0; i < _runtime.Length + _bootloader.Length; i++)
            {
                // Index 600 maps to 0xFC00, and the last index, 1622, maps to 0xFC00 + 1022 =
                // 0xFFFE.
                int address = i < _runtime.Length ? i : 0xFC00 + i - _runtime.Length;
                byte value = i < _runtime.Length ? _runtime[i] : _bootloader[i - _runtime.Length];
                // Each record is six bytes: the address low byte first, the high byte, three zero
                // bytes, and then the value XOR 0x51. Runtime byte 1, value 3, gives 01 00 00 00
                // 00 52.
                file.AddRange(new byte[] { (byte)address, (byte)(address >> 8), 0, 0, 0, (byte)(value ^ 0x51) });
            }
            file.AddRange(new byte[] { 0xFF, 0xFF, 0, 0 });
            return new MemoryStream(file.ToArray());
        }

        static void Flash(StandInModule module, Stream file, Action<uint> reportProgress = null)
        {
            using (CublocDownloader downloader = CublocDownloader.Open(module.PortName))
            {
                downloader.DownloadFirmware(file, null, reportProgress);
            }
        }

        [Fact]
        public void FlashesTheRuntimeAndBootloader()
        {
            var progress = new List<uint>();
            using (var module = new StandInModule("220", 'L'))
            {
                Flash(module, FirmwareFile(), progress.Add);

                Assert.Equal(_runtime, module.Image.Take(600));
                // Skip(0xFC00) leaves 1024 bytes: the 1023 bootloader bytes and one erased 0xFF.
                Assert.Equal(_bootloader.Append((byte)0xFF), module.Image.Skip(0xFC00));
                Assert.Equal(100u, progress.Last());
                using (CublocDownloader downloader = CublocDownloader.Open(module.PortName))
                {
                    // The expected code is the sum of the first 0xC000 image bytes: the 600
                    // runtime bytes plus 48552 erased bytes of 0xFF each.
                    uint expected = (uint)_runtime.Sum(b => b) + (0xC000u - 600) * 0xFF;
                    Assert.Equal(expected, downloader.QueryDevice().FirmwareValidationCode);
                }
            }
        }

        [Fact]
        public void AWrongAccessCodeIsRefused()
        {
            using (var module = new StandInModule("220", 'L', isAccessCodeWrong: true))
            {
                Assert.Throws<InvalidAccessCodeException>(() => Flash(module, FirmwareFile()));
                Assert.DoesNotContain("KOREAN", module.Commands);
                Assert.All(module.Image, b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void ModulesBeforeVersionLAreNotSupported()
        {
            using (var module = new StandInModule("220", 'K'))
            {
                Assert.Throws<NotSupportedException>(() => Flash(module, FirmwareFile()));
            }
        }

        [Fact]
        public void ATruncatedFileIsRefused()
        {
            using (var module = new StandInModule("220", 'L'))
            {
                byte[] file = FirmwareFile().ToArray();
                // Dropping three bytes leaves only the first byte of the four-byte end header.
                Assert.Throws<FormatException>(() => Flash(module, new MemoryStream(file, 0, file.Length - 3)));
            }
        }
    }
}
