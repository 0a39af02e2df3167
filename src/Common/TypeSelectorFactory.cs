/*
 * Builds TypeSelector instances from predicates over a candidate type: either exact equality with,
 * or assignability to, one or more given types.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common;

    public static class TypeSelectorFactory 
    {
        public static TypeSelector CreateExactMatch(Type type)
        {
            return (new TypeSelector((t) => t == type));
        }

        public static TypeSelector CreateClassMatch(Type type)
        {
            // Assignable means the candidate is the type itself, derives from it, or implements
            // it; CreateClassMatch(typeof(IDisposable)) accepts every disposable class.
            return (new TypeSelector((t) => (type.IsAssignableFrom(t))));
        }

        public static TypeSelector CreateClassMatch<T>()
        {
            return (CreateClassMatch(typeof(T)));
        }

        public static TypeSelector CreateClassMatch(params Type[] types)
        {
            return (new TypeSelector((t) => (types.Any((u) => (u.IsAssignableFrom(t))))));
        }

        /// <summary>
        /// A single Type argument binds to the non-params overload above; an empty array here
        /// matches no type.
        /// </summary>
        public static TypeSelector CreateExactMatch(params Type[] type)
        {
            HashSet<Type> set = new HashSet<Type>(type);
            return (new TypeSelector((t) => (set.Contains(t))));
        }
    }
