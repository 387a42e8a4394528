/*
 * Raised when the access code fails the XCode challenge before a firmware download.
 */
using System;

namespace Elvelio.Cubloc.Download
{
    public class InvalidAccessCodeException : Exception
    {
        public InvalidAccessCodeException() : base("Invalid AccessCode")
        {}
    }
}
