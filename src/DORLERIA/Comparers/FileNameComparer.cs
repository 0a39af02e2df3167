using System;
using System.Collections.Generic;

namespace DORLERIA.Comparers
{
  /// <summary>
  /// A comparer which orders file names case-insensitively under the invariant culture.
  /// </summary>
  public class FileNameComparer : IComparer<string>, IEqualityComparer<string>
  {
    /// <summary>
    /// Null is allowed and sorts before any string.
    /// </summary>
    public int Compare(string x, string y)
    {
      return StringComparer.InvariantCultureIgnoreCase.Compare(x, y);
    }

    /// <summary>
    /// Return true if the the specified values are the same under the current comparer policy.
    /// </summary>
    /// <param name="x">Item 1.</param>
    /// <param name="y">Item 2.</param>
    /// <returns>True if the values compare as equal.</returns>
    /// <remarks>
    /// Had to add this for BCL binding and equality-comparer binding.
    /// </remarks>
    public bool Equals(string x, string y) => Compare(x, y) == 0;

    /// <summary>
    /// The hash uses the same invariant ignore-case rule as Compare, so names equal in Equals hash
    /// the same, which dictionary and set lookups need.
    /// </summary>
    public int GetHashCode(string obj) => StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj);
  }
}
