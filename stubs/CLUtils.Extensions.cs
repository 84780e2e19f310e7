// Stand-in for the maker's CLUtils.Extensions library, which no registry serves: only the
// extension methods that PbmFileDownloader calls, written from their callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CLUtils.Extensions
{
    public static class CommonExtensions
    {
        public static bool IsNullOrEmtpy(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Consecutive batches of at most <paramref name="size"/> items, in order.
        /// </summary>
        public static IEnumerable<T[]> Chunks<T>(this IEnumerable<T> source, int size)
        {
            return source.Chunk(size);
        }

        /// <summary>
        /// The message with the type, inner exceptions and stack trace.
        /// </summary>
        public static string ExtendedMessage(this Exception exception)
        {
            return exception.ToString();
        }
    }
}
