/*
 * Supplies the Func<object, bool> that serves as an element's unwind condition.
 */
using System;

using SQL2DB.LogicalSchema;

namespace SQL2DB.Language 
{
    internal interface ISQLSyntaxUnwind
    {
        public Func<object, bool> GetUnwindCondition();
    }
}
