using System.Collections.Generic;

namespace QUASADEX.Commands
{
    /// <summary>
    /// A set of records of type T handed out as untyped records.
    /// </summary>
    public abstract class RecordSource<T>
    {
        public abstract IEnumerable<object> GetRecords();
    }
}
