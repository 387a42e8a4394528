/*
 * Drives a Cubloc controller over a serial port: it opens the port, identifies the device, and
 * uploads either a user program or a firmware image. Each exchange first discards stale input,
 * writes a command string, then reads a fixed-length reply, so commands must run one at a time on
 * the shared port. Identification resets the device and reads the model, version and two challenge
 * codes, plus the write-disable flag on newer firmware; the firmware checksum is fetched after
 * another reset. Downloads send data in 256-byte pages and wait for a one-byte acknowledgement
 * after each piece.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace Elvelio.Cubloc.Download
{
    public class CublocDownloader: IDisposable
    {
        /// <summary>
        /// The open port shared by every command; this instance owns it and closes it in Dispose.
        /// </summary>
        SerialPort _port;

        /// <summary>
        /// Opens at 115200 baud, 8 data bits, no parity, one stop bit. ISO-8859-1 is set so
        /// WriteString turns each char below 256 into exactly one byte, which the command strings
        /// rely on; port.Open throws if the port is missing or busy.
        /// </summary>
        public static CublocDownloader Open(string portName)
        {
            SerialPort port = new SerialPort(portName,
                                             115200,
                                             Parity.None, 8,
                                             StopBits.One);
            port.Encoding = Encoding.GetEncoding("ISO-8859-1");
            port.Open();

            return new CublocDownloader(port);
        }

        private CublocDownloader(SerialPort port)
        {
            _port = port;
        }

        /// <summary>
        /// Clears unread input, sends the soft reset command, then waits 80 ms before anything else
        /// is sent.
        /// </summary>
        private void SoftReset()
        {
            _port.DiscardInBuffer();
            _port.WriteString("\x1BKOREAM");
            Thread.Sleep(80);
        }
    
        /// <summary>
        /// Pulses DTR high for 30 ms, then releases it.
        /// </summary>
        private void HardReset()
        {
            _port.DtrEnable = true;
            Thread.Sleep(30);
            _port.DtrEnable = false;
        }

        /// <summary>
        /// Picks the reset from the firmware version char: versions ordered below 'L' get the DTR
        /// pulse, later ones the soft command, and an extra 80 ms follows either way.
        /// </summary>
        private void Reset(CublocDeviceInfo deviceInfo)
        {
            if (deviceInfo.Version < 'L')
            {
                HardReset();
            }
            else
            {
                SoftReset();
            }
            Thread.Sleep(80);
        }

        /// <summary>
        /// Sends the checksum command and consumes a one-char reply. It then sends the two bytes
        /// 0x00 and 0xC0, and after 80 ms reads a four-byte value via ReadUInt. A missing reply
        /// surfaces as a TimeoutException.
        /// </summary>
        private uint QueryFirmwareChecksum()
        {
            _port.DiscardInBuffer();
            _port.WriteString("\u001BC");
            _port.ReadString(1);
            _port.WriteString("\x0\xC0");
            Thread.Sleep(80);
            return _port.ReadUInt();
        }

        /// <summary>
        /// Parses the 8-byte identification reply: bytes 0–2 are an ASCII model code looked up in
        /// Device.ByQueryCode, byte 3 is the version char, bytes 4–5 are XCode and bytes 6–7 the
        /// access code, both read with BitConverter in machine byte order. An unknown code leaves
        /// model null.
        /// </summary>
        private void QueryModelAndFirmwareInfo(out CublocModel? model, out char? firmwareVersion,
                                              out ushort? xCode, out ushort? rnValue)
        {
            model = null;
            firmwareVersion = null;
            xCode = null;
            rnValue = null;

            _port.DiscardInBuffer();
            _port.WriteString("\x1BKOREAX");
            IEnumerable<byte> received = _port.ReadBytes(8);
            string reply = received.ToISO_8859_1String();

            Device device;
            if (Device.ByQueryCode.TryGetValue(reply.Substring(0, 3), out device))
            {
                model = device.Model;
            }

            firmwareVersion = reply[3];

            byte[] bytes = received.Skip(4).Take(2).ToArray();
            xCode = BitConverter.ToUInt16(bytes, 0);

            bytes = received.Skip(6).Take(2).ToArray();
            rnValue = BitConverter.ToUInt16(bytes, 0);
        }

        /// <summary>
        /// Reads one reply byte; only 0xA2 counts as write disabled, and any other value means
        /// enabled.
        /// </summary>
        private bool IsWriteDisabled()
        {
            _port.DiscardInBuffer();
            _port.WriteString("\x1BKOREAR");

            return _port.ReadAByte() == 0xA2;
        }

        /// <summary>
        /// Runs both resets, then identification. Only firmware versions above 'I' are asked for
        /// the write-disable flag; older ones are reported as enabled, and the checksum is left 0.
        /// A model code missing from the table leaves model null, so model.Value throws
        /// InvalidOperationException.
        /// </summary>
        private CublocDeviceInfo QueryDeviceInfo()
        {
            HardReset();
            SoftReset();

            CublocModel? model;
            char? firmwareVersion;
            ushort? xCode;
            ushort? rnValue;

            QueryModelAndFirmwareInfo(out model, out firmwareVersion, out xCode, out rnValue);
            
            bool isWriteDisabled = false;

            if ((firmwareVersion != null) && (firmwareVersion > 'I'))
            {
                isWriteDisabled = this.IsWriteDisabled();
            }

            return new CublocDeviceInfo(model.Value, firmwareVersion.Value, isWriteDisabled, xCode.Value, rnValue.Value);
        }

        /// <summary>
        /// Completes the QueryDeviceInfo result with the firmware checksum, which is read only
        /// after a further version-dependent reset.
        /// </summary>
        public CublocDeviceInfo QueryDevice()
        {
            CublocDeviceInfo partialInfo = this.QueryDeviceInfo();
            this.Reset(partialInfo);
            return new CublocDeviceInfo(partialInfo, QueryFirmwareChecksum());
        }

        /// <summary>
        /// Opens the file read-only and disposes it after the stream overload returns or throws.
        /// </summary>
        public void DownloadFirmware(string filePath,
                                     Action<string> reportMessage,
                                     Action<uint> reportProgress)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                DownloadFirmware(fileStream, reportMessage, reportProgress);
            }
        }

        /// <summary>
        /// Parses the firmware file before touching the device, so a malformed file fails before
        /// anything is sent.
        /// </summary>
        public void DownloadFirmware(Stream firmwareFileStream,
                                     Action<string> reportMessage,
                                     Action<uint> reportProgress)
        {
            FirmwareFile firmware = FirmwareFile.Read(firmwareFileStream);
            CublocDeviceInfo deviceInfo = QueryDeviceInfo();

            // Calculate the response to the challenge
            int lsbParity = 0;
            // The expected access code is XCode shifted left one bit, with bit 0 set to bit 2 XOR
            // bit 15, truncated to 16 bits. XCode 0x8004 has both bits set, so parity is 0 and the
            // answer is 0x10008 & 0xffff = 0x0008; XCode 0x0004 gives parity 1 and answer 0x0009.
            if ((deviceInfo.XCode & 0x0004) != 0)
                lsbParity = 1;

            int msbParity = 0;
            if ((deviceInfo.XCode & 0x8000) != 0)
                msbParity = 1;

            int parity = lsbParity ^ msbParity;

            int answer = ((deviceInfo.XCode * 2) + parity) & 0xffff;

            // A mismatch stops the download before the device is reset or written.
            if (answer != deviceInfo.AccessCode)
            {
                throw new InvalidAccessCodeException();
            }

            Reset(deviceInfo);

            int index = 0;
            // Counts what is sent: whole 256-byte runtime pages, then the bootloader.
            uint totalImageSize = (firmware.RuntimeSize / 256 + 1) * 256 + firmware.BootloaderSize;
            // imageIndex counts the bytes sent, for progress only. With RuntimeSize 1000 there are
            // 1000/256+1 = 4 pages, so totalImageSize = 1024 + 1024 = 2048, and the first 32-byte
            // block reports 3200/2048 = 1 percent.
            uint imageIndex = 0;
            uint checksum = 0;

            // Only versions from 'L' on are handled; older devices get NotSupportedException after
            // the reset above has already run.
            if (deviceInfo.Version < 'L')
            {
                throw new NotSupportedException("Support for older Cublocs is not implemented");
            }
            else
            {
                reportMessage.Call("Downloading");
                _port.DiscardInBuffer();
                _port.WriteString("\x1BKOREAN");

                // Reads a two-byte reply, but only the first byte is checked; it must be 0x4B.
                byte[] reply = _port.ReadBytes(2).ToArray();
                if (reply[0] != 0x4B)
                    throw new Exception("Invalid Response");

                // Adds one page even when the size is an exact multiple of 256, so 512 bytes gives
                // 3 pages.
                ushort pageCount = Convert.ToUInt16(firmware.RuntimeSize / 256 + 1);
                // Sent as two bytes in machine byte order; one acknowledgement byte is then read
                // and any leftover input is discarded.
                _port.Write(pageCount);
                _port.ReadAByte();
                _port.DiscardInBuffer();

                index = 0;
                byte[] runtime = firmware.Runtime.ToArray();
                for (int j = 0; j < pageCount; j++)
                {
                    // Each page goes as eight 32-byte blocks, each byte XORed with 0x32. One
                    // acknowledgement byte is awaited after every block, and after the page a 'P'
                    // with its own acknowledgement.
                    for (int i = 0; i < 8; i++)
                    {
                        var block = new byte[32];
                        for (int k = 0; k < 32; k++)
                        {
                            // Bytes past RuntimeSize come from the 0xFF fill of the 50000-byte
                            // buffer built by FirmwareFile, so the last page is padded with 0xFF
                            // before the XOR.
                            block[k] = Convert.ToByte(runtime[index] ^ 0x32);
                            index++; 
                            imageIndex++;
                            checksum += block[k];
                        }
                        _port.Write(block);
                        _port.ReadAByte();
                        reportProgress.Call(Convert.ToUInt32((imageIndex * 100) / totalImageSize));
                    }
                    _port.WriteString("P");
                    _port.ReadAByte();
                }
                
                byte[] bootloader = firmware.BootLoader.ToArray();
                index = 0;
                // The bootloader goes as four 256-byte pages, 1024 bytes matching BootloaderSize.
                // It is sent byte by byte with an acknowledgement after each byte, then a 'P' per
                // page.
                for (int p = 0; p < 4; p++)
                {
                    for (int x = 0; x < 256; x++)
                    {
                        byte val = Convert.ToByte(bootloader[index] ^ 0x32);
                        _port.Write(val);
                        _port.ReadAByte();
                        index++;
                        imageIndex++;
                        checksum += val;                       
                        reportProgress.Call(Convert.ToUInt32((imageIndex * 100) / totalImageSize));
                    }
                    _port.WriteString("P");
                    _port.ReadAByte();
                }
                // Settle delay before returning; no final reset is sent here.
                Thread.Sleep(80);
            }
        }

        public void DownloadProgram(string filePath,
                                    Action<string> reportMessage,
                                    Action<uint> reportProgress)
        {
            using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                DownloadProgram(fileStream, reportMessage, reportProgress);
            }
        }

        /// <summary>
        /// Parses the program first, then requires the device model name to equal the file's model
        /// text; a TPCFXX device also accepts MSB764 programs. A write-disabled device is refused
        /// only after the model check, the reset and the checksum query.
        /// </summary>
        public void DownloadProgram(Stream programStream,
                                    Action<string> reportMessage,
                                    Action<uint> reportProgress)
        {
            reportMessage.Call("Parsing Object File");
            reportProgress.Call(0U);
            ProgramFile program = ProgramFile.Read(programStream);

            reportMessage.Call("Verifying device model");
            CublocDeviceInfo device = QueryDevice();
            if ((device.Model.ToString() != program.Model) &&
                !((device.Model == CublocModel.TPCFXX) &&
                    (program.Model == CublocModel.MSB764.ToString())))
            {
                throw new ModelMismatchException(program.Model, device.Model.ToString());
            }

            Reset(device);
            QueryFirmwareChecksum();

            if (device.IsWriteDisabled)
                throw new WriteDisabledException();

            reportMessage.Call("Downloading");
            _port.DiscardInBuffer();
            // Starts the program download; one acknowledgement byte is read, then the page count
            // goes as two bytes.
            _port.WriteString("\u001BDelvelio");
            _port.ReadAByte();

            // A program.Size of 300 gives 300/256+1 = 2 pages and totalBytes 512.
            ushort pageCount = Convert.ToUInt16(program.Size / 256 + 1);
            _port.Write(pageCount);

            uint bytesDownloaded = 0;
            uint totalBytes = Convert.ToUInt32(pageCount * 256);
            for (int index = 0; index < pageCount; index++)
            {
                // Each page is framed as 'X' plus an acknowledgement, then 256 data bytes, then
                // 'WritE' plus an acknowledgement.
                _port.WriteString("X");
                _port.ReadAByte();
                IEnumerable<byte> data = program.Program.Skip(index * 256).Take(256).ToArray();
                // Pads the last page with zero bytes up to 256. Zeros leave the byte sum
                // unchanged, so the device checksum can still equal program.Checksum, which covers
                // only the unpadded bytes.
                data = data.Concat(Enumerable.Repeat((byte)0, 256 - data.Count()));

                _port.Write(data);
                bytesDownloaded += Convert.ToUInt32(data.Count());
                
                // Every page is padded to 256, so progress moves in whole pages: with 2 pages it
                // reports 50, then 100.
                reportProgress.Call(bytesDownloaded * 100 / totalBytes);
                _port.WriteString("WritE");
                _port.ReadAByte();
            }

            Thread.Sleep(10);

            reportMessage.Call("Verifying Checksum");
            // Asks the device for its checksum of what was written, a four-byte value compared to
            // the host's byte sum.
            _port.WriteString("C");
            UInt32 deviceChecksum = _port.ReadUInt();
            if (deviceChecksum != program.Checksum)
                throw new ChecksumMismatchException(program.Checksum, deviceChecksum);

            reportMessage.Call("Resetting Device");
            // Applies both resets in the same order QueryDeviceInfo uses.
            HardReset();
            SoftReset();
        }

        /// <summary>
        /// Closes, then disposes the port; later calls fail on the closed port.
        /// </summary>
        public void Dispose()
        {
            _port.Close();
            _port.Dispose();
        }
    }
}
