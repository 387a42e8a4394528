/*
 * Invokes an optional callback only when it is non-null, so callers may pass null reporters.
 */
using System;

namespace Elvelio.Cubloc.Download
{
    static class DelegateExtensions
    {
        public static void Call<T>(this Action<T> function, T arg)
        {
            if (function != null)
            {
                function(arg);
            }
        }
    }
}
