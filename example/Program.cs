/*
 * Opens the serial port named by the first argument, prints the module's model, write state and
 * firmware validation code, and then downloads a program or flashes firmware when the second
 * argument asks for it and a file path follows. Messages and progress from the download go to the
 * console. A model mismatch prints both models. Any other exception, including a missing port
 * argument, prints its type name and message. Success returns 0 and failure returns 1.
 */
using System;

namespace Elvelio.Cubloc.Download.Example
{
    /// <summary>
    /// Identifies the module on a port, then downloads a program or flashes firmware:
    /// `PORT`, `PORT program FILE` or `PORT firmware FILE`.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            // Starting at uint.MaxValue puts the first report in a different tenth from any
            // percentage up to 100, so the first report always prints.
            uint shown = uint.MaxValue;
            // One line for each tenth of the way.
            Action<uint> reportProgress = percent =>
            {
                // Only a change of tenth prints, and shown is updated as it prints: after 0,
                // reports 5 and 9 stay silent, 13 prints, and then 15 does not.
                if (percent / 10 != shown / 10)
                    Console.WriteLine("{0,3}%", shown = percent);
            };
            try
            {
                using (CublocDownloader downloader = CublocDownloader.Open(args[0]))
                {
                    CublocDeviceInfo info = downloader.QueryDevice();
                    Console.WriteLine("Model {0}, writing {1}, firmware validation code 0x{2:X8}", info.Model,
                                      info.IsWriteDisabled ? "disabled" : "enabled", info.FirmwareValidationCode);
                    // With fewer than three arguments, or any other second word, the module is
                    // only queried.
                    if (args.Length > 2 && args[1] == "program")
                        downloader.DownloadProgram(args[2], Console.WriteLine, reportProgress);
                    else if (args.Length > 2 && args[1] == "firmware")
                        downloader.DownloadFirmware(args[2], Console.WriteLine, reportProgress);
                }
                return 0;
            }
            catch (ModelMismatchException e)
            {
                Console.WriteLine("Model Mismatch: the program is for {0}, the module is {1}", e.HostModel, e.DeviceModel);
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("{0}: {1}", e.GetType().Name, e.Message);
                return 1;
            }
        }
    }
}
