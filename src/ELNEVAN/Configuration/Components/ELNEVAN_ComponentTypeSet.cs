/*
 * Lists the contingent viewer's component types: the manager, web handler, serialization, and
 * interface type set, kept in a private array.
 */
using System;

using Common;
using Common.Data;

namespace ELNEVAN.Configuration.Components
{
    using DRATAVEL;

    using ELNEVAN.Monitoring;
    using ELNEVAN.Monitoring.Serialization;

    public class ELNEVAN_ComponentTypeSet
    {
        private readonly Type[] _types = new[]
        {
            typeof(ELNEVANContingentManager),
            typeof(ContingentViewerWebHandler),
            typeof(ContingentViewerSerialization),
            typeof(ContingentViewerInterfaceTypeSet),
        };
    }
}
