/*
 * Reports each unresolved search argument at most once per resolver, as a warning with a header
 * and a stack trace, and only when ShowResolverErrors is set.
 */
using System.Collections.Generic;

namespace Common.Implementation.TypeResolver
{
    // Responsibility: reporting of unresolved type arguments.
    internal abstract class TypeResolver09Diagnostics : TypeResolver07CodeGeneration
    {
        private readonly HashSet<string> _notfoundarguments;

        public TypeResolver09Diagnostics()
        {
            _notfoundarguments = new HashSet<string>();
        }

        protected override void ReportNotFound(string searchargument)
        {
            bool isnew;
            // The argument is recorded even while ShowResolverErrors is off, so an argument first
            // missed then is never reported later.
            lock (_notfoundarguments)
            {
                isnew = _notfoundarguments.Add(searchargument);
            }

            if (isnew && ShowResolverErrors)
            {
                LogMessageExtensions.WithStackTrace(
                    LogMessageExtensions.WithHeader(
                        Log.CreateWarning(),
                        "W3346-06: PTR type resolver argument " + searchargument.SQLIDQuote() + " was not resolved to a runtime-type.")).Submit();
            }
        }
    }
}
