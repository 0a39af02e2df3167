namespace Common;

using System.Collections.Generic;
using System.Linq;

public static class IEnumerableExtensions
{
    /// <summary>
    /// The single element of a sequence that must hold exactly one; otherwise throws
    /// InvalidOperationException naming the element type and how many there were.
    /// </summary>
    public static T TheOneAndOnly<T>(this IEnumerable<T> argument)
    {
        var items = argument.Take(2).ToList();
        if (items.Count != 1)
        {
            throw new InvalidOperationException("E5301-02: exactly one [" + typeof(T).Name + "] expected, found " + (items.Count == 0 ? "none" : "several") + ".");
        }
        return items[0];
    }
}
