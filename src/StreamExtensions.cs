/*
 * Reads an exact byte count from a stream with a single Read call; a shorter read throws
 * FormatException, which is how the file parsers reject truncated input.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Elvelio.Cubloc.Download
{
    static class StreamExtensions
    {
        public static IEnumerable<byte> ReadBytes(this Stream stream,
                                                  int numberOfBytes)
        {
            var buffer = new byte[numberOfBytes];
            int read = stream.Read(buffer, 0, buffer.Length);
            if (read != buffer.Length)
                throw new FormatException("Data is not in the format expected");
            return buffer;
        }
    }
}
