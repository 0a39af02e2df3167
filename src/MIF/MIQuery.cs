/*
 * Describes a query: a path of named segments plus fetch, offset and filter settings. It is built
 * from names, from existing segments, or step by step with WithSegment, which creates the path
 * list on first use.
 */
using MIF.Data;
using System.Collections.Generic;
using System.Linq;

namespace MIF
{
    public class MIQuery : Abstract.MIPDU
    {
        // target path
        public List<MISegment> Path;
        // fetch relevant
        public int Fetch, Offset;
        // quey filter
        public string Filter;
        public MIQuery() { }
        public MIQuery(params string[] names)
        {
            Path = names.Select(e => new MISegment(e)).ToList();
        }
        public MIQuery(IEnumerable<MISegment> path)
        {
            Path = path != null ? path.ToList() : null;
        }
        public MIQuery WithSegment(string name)
        {
            Path = Path ?? new List<MISegment>();
            Path.Add(new MISegment(name));
            return this;
        }
    }
}
