/*
 * Raised when a program download targets a device reporting writes disabled.
 */
using System;

namespace Elvelio.Cubloc.Download
{
    public class WriteDisabledException : Exception
    {
        public WriteDisabledException() : base("Writing is not enabled on this device")
        { }
    }
}
