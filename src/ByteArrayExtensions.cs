/*
 * Decodes bytes as ISO-8859-1, one char per byte, so every value 0–255 keeps its exact code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Elvelio.Cubloc.Download
{
    static class ByteArrayExtensions
    {
        public static string ToISO_8859_1String(this IEnumerable<byte> bytes)
        {
            return Encoding.GetEncoding("ISO-8859-1").GetString(bytes.ToArray());
        }
    }
}
