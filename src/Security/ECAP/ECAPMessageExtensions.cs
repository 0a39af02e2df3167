/*
 * Fetches exactly one element of a requested type from a message or a sequence of elements, and
 * raises SecurityProtocolException when none or several are present.
 */
namespace Security.ECAP;

using System.Collections.Generic;
using System.Linq;
using Security.ECAP.Elements;
using Security.ECAP.Messages;
using Security.Exceptions;

internal static class ECAPMessageExtensions
{
    public static T GetElement<T>(this Message m)
    {
        return m.Elements.GetElement<T>();
    }
    public static T GetElement<T>(this IEnumerable<object> m)
    {
        // The OfType query is lazy, so Any, Count and First each enumerate the source again. With
        // two matches, the Count check throws before First runs.
        var list = m.OfType<T>();
        if (!list.Any())
        {
            throw new SecurityProtocolException("message [" + m.GetType().Name + "] does not contain required element [" + typeof(T).Name + "].");
        }
        else if (list.Count() > 1)
        {
            throw new SecurityProtocolException("message [" + m.GetType().Name + "] contains multiple [" + typeof(T).Name + "] elements.");
        }
        return list.First();
    }
}
