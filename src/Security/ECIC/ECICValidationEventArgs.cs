/*
 * Validation event data carrying constraints; a handling listener may substitute the list.
 */
#nullable enable

namespace Security.ECIC
{
    using System.Collections.Generic;
    using Security.ECIC.Elements;

    public class ECICValidationEventArgs : ValidationEventArgs
    {
        public IEnumerable<Constraint>? Constraints;
    }
}
