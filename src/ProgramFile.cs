/*
 * Reads a compiled program: a 6-byte header, a size of 2 or 3 bytes in machine byte order, a
 * 6-char model name, then that many program bytes. The byte sum is computed once here as the
 * checksum the device must report back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elvelio.Cubloc.Download
{
    class ProgramFile
    {
        private readonly string _model;
        private readonly uint _size;
        private readonly IEnumerable<byte> _program;
        private readonly uint _checksum;

        public static ProgramFile Read(System.IO.Stream stream)
        {
            IEnumerable<byte> bytes = stream.ReadBytes(6);
            string header = bytes.ToISO_8859_1String();

            // Header form "CB" then '2' or '3'; a '3' as the third character means a 3-byte size
            // follows instead of 2.
            if ((!header.StartsWith("CB")) || ((header[2] != '2') && (header[2] != '3')))
                throw new FormatException("Data is not in the format expected");

            bytes = stream.ReadBytes(2);
            uint filesize = BitConverter.ToUInt16(bytes.ToArray(), 0);

            if (header[2] == '3')
            {
                bytes = stream.ReadBytes(1);
                // The third byte supplies bits 16–23: bytes 0x34 0x12 then 0x01 give 0x011234 =
                // 70196.
                filesize = ((uint)bytes.ElementAt(0) << 16) | filesize;
            }

            bytes = stream.ReadBytes(6);
            // TrimEnd drops trailing whitespace padding so the name can equal a CublocModel name.
            string model = bytes.ToISO_8859_1String().TrimEnd();

            // A file shorter than filesize makes ReadBytes throw FormatException.
            bytes = stream.ReadBytes(Convert.ToInt32(filesize));
            return new ProgramFile(model, filesize, bytes);
        }

        private ProgramFile(string model, uint size, IEnumerable<byte> program) {
            _model = model;
            _size = size;
            _program = program;

            // The sum wraps modulo 2^32 in the default unchecked context.
            uint checksum = 0;
            foreach (byte b in _program)
            {
                checksum += b;
            }
            _checksum = checksum;
        }

        public string Model { get { return _model; } }
        public uint Size { get { return _size; } }
        public IEnumerable<byte> Program { get { return _program; } }
        public uint Checksum { get { return _checksum; } }
    }
}
