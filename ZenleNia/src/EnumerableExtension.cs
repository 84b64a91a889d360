/*
 * Adds a lazy DistinctBy extension that yields each element whose key, under the key type's
 * default equality, has not appeared earlier. Example: keys 1, 2, 1 yield the first two elements.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace ZenleNia
{
  public static class EnumerableExtension
  {
    public static IEnumerable<TSource> DistinctBy<TSource, TKey>(
    this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
    {
      HashSet<TKey> knownKeys = new HashSet<TKey>();
      foreach (TSource element in source)
      {
        if (knownKeys.Add(keySelector(element)))
        {
          yield return element;
        }
      }
    }
  }
}
