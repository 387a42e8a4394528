// Stands in for the hardware module, which no machine here has: it plays one module at the far end
// of a pseudo-terminal and answers the library's commands byte for byte as the module would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Elvelio.Cubloc.Download.Stubs
{
    /// <summary>
    /// One module on a pseudo-terminal; pass PortName to CublocDownloader.Open.
    /// </summary>
    public class StandInModule : IDisposable
    {
        const int ReadWriteNoControllingTerminal = 0x102;
        const short PollIn = 1;
        const byte Ack = 0x06;
        const int BootloaderAddress = 0xFC00;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)]
        static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        static extern int unlockpt(int fd);
        [DllImport("libc")]
        static extern int ptsname_r(int fd, byte[] buffer, UIntPtr length);
        [DllImport("libc", SetLastError = true)]
        static extern int poll(ref PollFd fds, ulong count, int timeoutMs);

        readonly string _queryCode;
        readonly char _version;
        readonly bool _isWriteDisabled;
        readonly bool _isLineNoisy;
        readonly bool _isAccessCodeWrong;
        readonly int _fd;
        readonly FileStream _master;
        readonly string _portName;
        readonly Thread _thread;
        readonly Random _random = new Random();
        // Erased flash; the runtime is written from address 0, the bootloader from 0xFC00.
        readonly byte[] _image = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
        readonly List<byte> _program = new List<byte>();
        readonly List<string> _commands = new List<string>();
        volatile bool _stopped;

        /// <summary>
        /// A noisy line corrupts the program pages it receives; a wrong access code is one that no
        /// genuine module would give for its challenge.
        /// </summary>
        public StandInModule(string queryCode, char version, bool isWriteDisabled = false,
                             bool isLineNoisy = false, bool isAccessCodeWrong = false)
        {
            _queryCode = queryCode;
            _version = version;
            _isWriteDisabled = isWriteDisabled;
            _isLineNoisy = isLineNoisy;
            _isAccessCodeWrong = isAccessCodeWrong;

            _fd = posix_openpt(ReadWriteNoControllingTerminal);
            byte[] name = new byte[128];
            if (_fd < 0 || grantpt(_fd) != 0 || unlockpt(_fd) != 0 ||
                ptsname_r(_fd, name, (UIntPtr)name.Length) != 0)
                throw new IOException("No pseudo-terminal: error " + Marshal.GetLastWin32Error());
            _portName = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            _master = new FileStream(new SafeFileHandle((IntPtr)_fd, true), FileAccess.ReadWrite, 0);

            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public string PortName { get { return _portName; } }
        public byte[] Image { get { return _image; } }
        public byte[] Program { get { lock (_program) { return _program.ToArray(); } } }
        /// <summary>
        /// The commands received, in order: "KOREAM", "KOREAX", "KOREAR", "KOREAN", "C", "Delvelio".
        /// </summary>
        public string[] Commands { get { lock (_commands) { return _commands.ToArray(); } } }

        /// <summary>
        /// Plays a module from the command line, e.g. `220 L` or `280 L write-disabled`.
        /// </summary>
        public static void Main(string[] args)
        {
            using (var module = new StandInModule(args[0], args[1][0], args.Contains("write-disabled")))
            {
                Console.WriteLine(module.PortName);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Serve()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        Answer();
                    }
                    catch (IOException)
                    {
                        // Nobody holds the port open, or a command came garbled: start over.
                        Thread.Sleep(20);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        void Answer()
        {
            if (Take() != 0x1B)
                return;
            string command = TakeString(1);
            if (command == "K")
                command += TakeString(5);
            else if (command == "D")
                command += TakeString(7);
            lock (_commands)
            {
                _commands.Add(command);
            }

            switch (command)
            {
                case "KOREAX":
                    int challenge = _random.Next(0x10000);
                    int parity = ((challenge >> 2) ^ (challenge >> 15)) & 1;
                    int accessCode = ((challenge * 2 + parity) & 0xFFFF) ^ (_isAccessCodeWrong ? 1 : 0);
                    Send(Encoding.Latin1.GetBytes(_queryCode + _version));
                    Send(BitConverter.GetBytes((ushort)challenge));
                    Send(BitConverter.GetBytes((ushort)accessCode));
                    break;
                case "KOREAR":
                    Send((byte)(_isWriteDisabled ? 0xA2 : 0x00));
                    break;
                case "C":
                    Send(Ack);
                    int length = TakeUShort();
                    uint sum = 0;
                    for (int i = 0; i < length; i++)
                        sum += _image[i];
                    Send(BitConverter.GetBytes(sum));
                    break;
                case "Delvelio":
                    ReceiveProgram();
                    break;
                case "KOREAN":
                    ReceiveFirmware();
                    break;
            }
        }

        void ReceiveProgram()
        {
            Send(Ack);
            int pages = TakeUShort();
            lock (_program)
            {
                _program.Clear();
            }
            uint sum = 0;
            for (int page = 0; page < pages; page++)
            {
                Expect("X");
                Send(Ack);
                byte[] data = TakeBytes(256);
                if (_isLineNoisy)
                    data[0] ^= 0x01;
                lock (_program)
                {
                    _program.AddRange(data);
                }
                foreach (byte b in data)
                    sum += b;
                Expect("WritE");
                Send(Ack);
            }
            Expect("C");
            Send(BitConverter.GetBytes(sum));
        }

        void ReceiveFirmware()
        {
            Send(new byte[] { 0x4B, Ack });
            int pages = TakeUShort();
            Send(Ack);
            // Bytes come XORed with 0x32 on the line.
            int address = 0;
            for (int page = 0; page < pages; page++)
            {
                for (int block = 0; block < 8; block++)
                {
                    foreach (byte b in TakeBytes(32))
                        _image[address++] = (byte)(b ^ 0x32);
                    Send(Ack);
                }
                Expect("P");
                Send(Ack);
            }
            address = BootloaderAddress;
            for (int page = 0; page < 4; page++)
            {
                for (int i = 0; i < 256; i++)
                {
                    _image[address++] = (byte)(Take() ^ 0x32);
                    Send(Ack);
                }
                Expect("P");
                Send(Ack);
            }
        }

        byte Take()
        {
            PollFd pollFd = new PollFd { Fd = _fd, Events = PollIn };
            do
            {
                if (_stopped)
                    throw new OperationCanceledException();
            }
            while (poll(ref pollFd, 1, 50) == 0);

            int value = (pollFd.Revents & PollIn) != 0 ? _master.ReadByte() : -1;
            if (value < 0)
                throw new IOException("Nobody holds the port open");
            return (byte)value;
        }

        byte[] TakeBytes(int length)
        {
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
                bytes[i] = Take();
            return bytes;
        }

        string TakeString(int length)
        {
            return Encoding.Latin1.GetString(TakeBytes(length));
        }

        int TakeUShort()
        {
            return Take() | (Take() << 8);
        }

        void Expect(string text)
        {
            if (TakeString(text.Length) != text)
                throw new IOException("Expected " + text);
        }

        void Send(params byte[] bytes)
        {
            _master.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _stopped = true;
            _thread.Join();
            _master.Dispose();
        }
    }
}
