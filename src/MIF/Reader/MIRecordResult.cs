using System.Collections.Generic;

namespace MIF.Reader
{
    /// <summary>A record of type <typeparamref name="T"/> found by <see cref="MIResultReader"/>, with the container path of
    /// the result holding it.</summary>
    public class MIRecordResult<T>
    {
        public IEnumerable<string> Path { get; }

        public T Result { get; }

        public MIRecordResult(IEnumerable<string> path, T result)
        {
            Path = path;
            Result = result;
        }
    }
}
