using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Common
{
    public static class CompositeTypeSetHelper
    {
        /// <summary>
        /// The additional types of the set, the types its class names with [IncludeType], and the
        /// types of its nested sets, each once.
        /// </summary>
        public static IEnumerable<Type> GetAllTypes(ICompositeTypeSet typeset)
        {
            var included = typeset.GetType()
                .GetCustomAttributes<IncludeTypeAttribute>(true)
                .SelectMany(a => a.Types);

            return (typeset.GetAdditionalTypes()
                .Concat(included)
                .Concat(typeset.GetTypeSets().SelectMany(s => s.GetTypes()))
                .Distinct()
                .ToList());
        }
    }
}
