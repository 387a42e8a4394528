/*
 * Fixed-length I/O helpers for the serial protocol. Every read goes through ReadBytes, which waits
 * up to one second for the requested count to be buffered and otherwise throws TimeoutException,
 * so callers never handle a partial reply. Multi-byte integers are converted with BitConverter in
 * machine byte order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;

namespace Elvelio.Cubloc.Download
{
    static class SerialPortExtensions
    {
        const uint READ_TIMEOUT_MS = 1000;

        public static byte ReadAByte(this SerialPort port)
        {
            return port.ReadBytes(1).ElementAt(0);
        }

        public static char ReadChar(this SerialPort port)
        {
            return port.ReadChars(1).ElementAt(0);
        }

        public static uint ReadUInt(this SerialPort port)
        {
            IEnumerable<byte> bytes = port.ReadBytes(4);
            return BitConverter.ToUInt32(bytes.ToArray(), 0);
        }

        /// <summary>
        /// Busy-waits on BytesToRead without sleeping; the check after the loop decides, so a count
        /// that arrives just at the deadline still passes.
        /// </summary>
        public static IEnumerable<byte> ReadBytes(this SerialPort port, int length)
        {
            List<byte> ret = new List<byte>();
            Stopwatch timeout = new Stopwatch();

            timeout.Start();
            while ((port.BytesToRead < length) &&
                   (timeout.ElapsedMilliseconds < READ_TIMEOUT_MS))
            { }
            timeout.Stop();

            if (port.BytesToRead < length)
                throw new TimeoutException("Timeout reading from serial port");

            byte[] buffer = new byte[length];
            port.Read(buffer, 0, buffer.Length);
            ret.AddRange(buffer);

            return ret;
        }

        /// <summary>
        /// Each byte becomes one char under ISO-8859-1, so the char count equals length.
        /// </summary>
        public static IEnumerable<char> ReadChars(this SerialPort port, int length)
        {
            IEnumerable<byte> bytes = port.ReadBytes(length);
            return bytes.ToISO_8859_1String().ToCharArray();
        }

        public static string ReadString(this SerialPort port, int length)
        {
            IEnumerable<char> chars = port.ReadChars(length);
            return new string(chars.ToArray());
        }

        /// <summary>
        /// Writes two bytes, low byte first on little-endian machines.
        /// </summary>
        public static void Write(this SerialPort port, ushort value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            port.Write(bytes);
        }

        public static void Write(this SerialPort port, byte value)
        {
            port.Write(new byte[] { value });
        }

        public static void Write(this SerialPort port,
                                 IEnumerable<byte> bytes)
        {
            port.Write(bytes.ToArray(), 0, bytes.Count());
        }

        /// <summary>
        /// Encoded with the port's Encoding, which Open sets to ISO-8859-1.
        /// </summary>
        public static void WriteString(this SerialPort port, string s)
        {
            port.Write(s);
        }
    }
}
