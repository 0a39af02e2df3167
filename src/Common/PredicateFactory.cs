using System;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Builds <see cref="Predicate"/>s over the type of an item. Class matches accept the type and
    /// every type derived from it (or implementing it); exact matches the type itself only. Null
    /// matches none.
    /// </summary>
    public abstract class PredicateFactory
    {
        public static Predicate ClassType(Type type)
        {
            return (item) => type.IsInstanceOfType(item);
        }

        public static Predicate ClassTypes(params Type[] types)
        {
            return (item) => types.Any((t) => t.IsInstanceOfType(item));
        }

        public static Predicate ExactType(Type type)
        {
            return (item) => item != null && item.GetType() == type;
        }
    }
}
