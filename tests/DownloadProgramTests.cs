using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elvelio.Cubloc.Download.Stubs;
using Xunit;

namespace Elvelio.Cubloc.Download.Tests
{
    public class DownloadProgramTests
    {
        /// <summary>
        /// 300 bytes is more than one 256-byte page, so the download spans two pages.
        /// </summary>
        static readonly byte[] _program = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// A program file: "CB2" (or "CB3" with a size high byte), the size, the model, the bytes.
        /// </summary>
        static MemoryStream ProgramFile(string model, string header = "CB2000")
        {
            // The layout is a six-character header, the size in two bytes in the machine's byte
            // order, a third size byte of 0 for CB3 headers, the model padded to six characters,
            // and then the program. A CB2000 file is 6 + 2 + 6 + 300 = 314 bytes, and a CB3000
            // file is 315.
            var file = new List<byte>(Encoding.ASCII.GetBytes(header));
            file.AddRange(BitConverter.GetBytes((ushort)_program.Length));
            if (header.StartsWith("CB3"))
                file.Add(0);
            file.AddRange(Encoding.ASCII.GetBytes(model.PadRight(6)));
            file.AddRange(_program);
            return new MemoryStream(file.ToArray());
        }

        static void Download(StandInModule module, Stream file)
        {
            using (CublocDownloader downloader = CublocDownloader.Open(module.PortName))
            {
                downloader.DownloadProgram(file, null, null);
            }
        }

        [Theory]
        [InlineData("CB2000")]
        [InlineData("CB3000")]
        public void DownloadsTheProgramAndResetsTheModule(string header)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, ProgramFile("CB220", header).ToArray());
            var messages = new List<string>();
            var progress = new List<uint>();
            using (var module = new StandInModule("220", 'L'))
            {
                using (CublocDownloader downloader = CublocDownloader.Open(module.PortName))
                {
                    downloader.DownloadProgram(path, messages.Add, progress.Add);
                }

                Assert.Equal(_program.Concat(new byte[512 - 300]), module.Program);
                Assert.Equal(new[] { "Parsing Object File", "Verifying device model", "Downloading",
                                     "Verifying Checksum", "Resetting Device" }, messages);
                Assert.Equal(100u, progress.Last());
                // The program command must be followed by KOREAM as the last command, matching the
                // final Resetting Device message.
                Assert.Equal(new[] { "Delvelio", "KOREAM" }, module.Commands.TakeLast(2));
            }
            File.Delete(path);
        }

        [Fact]
        public void AProgramForMsb764IsAcceptedByTpcfxx()
        {
            using (var module = new StandInModule("FXX", 'L'))
            {
                // A module answering FXX must take a file labelled MSB764 and receive its two
                // pages.
                Download(module, ProgramFile("MSB764"));
                Assert.Equal(512, module.Program.Length);
            }
        }

        [Fact]
        public void AProgramForAnotherModelIsRefused()
        {
            using (var module = new StandInModule("220", 'L'))
            {
                // HostModel comes from the file, while DeviceModel is the name expected for query
                // code 220.
                var e = Assert.Throws<ModelMismatchException>(() => Download(module, ProgramFile("CB280")));
                Assert.Equal("CB280", e.HostModel);
                Assert.Equal("CB220", e.DeviceModel);
                // The mismatch must be found from the query alone, before the program command is
                // sent.
                Assert.DoesNotContain("Delvelio", module.Commands);
            }
        }

        [Fact]
        public void AWriteDisabledModuleIsRefused()
        {
            using (var module = new StandInModule("220", 'L', isWriteDisabled: true))
            {
                Assert.Throws<WriteDisabledException>(() => Download(module, ProgramFile("CB220")));
                Assert.DoesNotContain("Delvelio", module.Commands);
            }
        }

        [Fact]
        public void ANoisyLineEndsInAChecksumMismatch()
        {
            using (var module = new StandInModule("220", 'L', isLineNoisy: true))
            {
                var e = Assert.Throws<ChecksumMismatchException>(() => Download(module, ProgramFile("CB220")));
                Assert.Equal((uint)_program.Sum(b => b), e.HostChecksum);
                Assert.Equal((uint)module.Program.Sum(b => b), e.DeviceChecksum);
                Assert.NotEqual(e.HostChecksum, e.DeviceChecksum);
            }
        }

        [Fact]
        public void AMalformedFileIsRefusedBeforeTheModuleIsAsked()
        {
            using (var module = new StandInModule("220", 'L'))
            {
                byte[] file = ProgramFile("CB220").ToArray();
                // The three cases are a program one byte short, a header beginning CB4, and a
                // header not beginning CB.
                Assert.Throws<FormatException>(() => Download(module, new MemoryStream(file, 0, file.Length - 1)));
                Assert.Throws<FormatException>(() => Download(module, ProgramFile("CB220", "CB4000")));
                Assert.Throws<FormatException>(() => Download(module, ProgramFile("CB220", "XY2000")));
                // No command may reach the module, so each file must be checked before the port is
                // used.
                Assert.Empty(module.Commands);
            }
        }
    }
}
