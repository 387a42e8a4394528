using System;
using Elvelio.Cubloc.Download.Stubs;
using Xunit;

// The library busy-waits on reads; on two cores the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvelio.Cubloc.Download.Tests
{
    public class QueryDeviceTests
    {
        static CublocDeviceInfo Query(StandInModule module)
        {
            using (CublocDownloader downloader = CublocDownloader.Open(module.PortName))
            {
                return downloader.QueryDevice();
            }
        }

        /// <summary>
        /// Two query codes give CB280; "333" is played with writes disabled.
        /// </summary>
        [Theory]
        [InlineData("280", CublocModel.CB280, false)]
        [InlineData("333", CublocModel.CB280, true)]
        [InlineData("93A", CublocModel.CB400, false)]
        public void IdentifiesTheModule(string queryCode, CublocModel model, bool isWriteDisabled)
        {
            using (var module = new StandInModule(queryCode, 'L', isWriteDisabled))
            {
                CublocDeviceInfo info = Query(module);

                Assert.Equal(model, info.Model);
                Assert.Equal(isWriteDisabled, info.IsWriteDisabled);
                // Erased flash: 0xC000 bytes of 0xFF give 0xC000 × 0xFF = 12533760.
                Assert.Equal(0xC000u * 0xFF, info.FirmwareValidationCode);
            }
        }

        [Fact]
        public void VersionsUpToIAreNotAskedAboutWriteProtection()
        {
            using (var module = new StandInModule("220", 'I', isWriteDisabled: true))
            {
                // Version 'I' is never asked, so a write-disabled module still reads as enabled.
                Assert.False(Query(module).IsWriteDisabled);
                Assert.DoesNotContain("KOREAR", module.Commands);
            }
        }

        [Fact]
        public void AnUnknownQueryCodeThrows()
        {
            using (var module = new StandInModule("999", 'L'))
            {
                // No model matches query code "999".
                Assert.Throws<InvalidOperationException>(() => Query(module));
            }
        }
    }
}
