/*
 * Extension that drains an IEnumerator lazily into an IEnumerable, yielding from its current
 * position onward.
 */
using System.Collections.Generic;

namespace ZenleNia.Extensions
{
    public static class EnumeratorExtension
    {
        public static IEnumerable<T> ToIEnumerable<T>(this IEnumerator<T> enumerator)
        {
            while (enumerator.MoveNext())
            {
                yield return enumerator.Current;
            }
        }
    }
}
