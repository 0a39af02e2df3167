using System;

namespace Common
{
    /// <summary>
    /// Marks an enum whose numbers are stored: members keep their values and are never
    /// renumbered; a new member takes a new value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class PersistedEnumValuesAttribute : Attribute
    {
    }
}
