/*
 * Supplies the contingent viewer's data types through ITypeSet: the request, the status, node and
 * connection results with their collections, and the exception error info. GetTypes returns the
 * same static array on every call.
 */
using System;
using System.Collections.Generic;

namespace ELNEVAN.Configuration
{
    using Common;

    using ELNEVAN.Monitoring.Data;
    using QUASADEX.Commands.Errors;

    internal class ContingentViewerInterfaceTypeSet : ITypeSet
    {
        private static readonly Type[] _types = new[]
        {
            typeof(ViewerRequest),
            typeof(ContingentStatusResult),
            typeof(ContingentStatusCollection),
            typeof(ContingentNodeResult),
            typeof(ContingentNodeCollection),
            typeof(ExceptionErrorInfo),
            typeof(ContingentConnectionResult),
            typeof(ContingentConnectionCollection)
        };

        public IEnumerable<Type> GetTypes()
        {
            return _types;
        }
    }
}
