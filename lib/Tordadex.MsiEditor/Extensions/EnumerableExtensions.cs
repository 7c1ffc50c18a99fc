using System;
using System.Collections.Generic;

namespace Tordadex.MsiEditor.Extensions
{
    /// <summary>
    /// Extension methods for sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Runs the action for each item on the calling thread. A parallel query is still
        /// evaluated in parallel, but its results are handed to the action one by one, so the
        /// action may touch UI objects.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }
    }
}
