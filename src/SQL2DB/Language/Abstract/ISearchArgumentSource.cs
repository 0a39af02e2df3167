/*
 * Contract for any source that can yield its ISearchArgument items on request.
 */
using System.Collections.Generic;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Abstract
{
    public interface ISearchArgumentSource
    {        
        public IEnumerable<ISearchArgument> QuerySearchArguments();
    }
}
