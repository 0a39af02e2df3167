/*
 * Turns a service catalog into management-information rows, one ServicePublicationMI for each
 * binding of each endpoint published under each service name. The static Read and the instance
 * GetCatalogRS both build on EnumerateServices, so a catalog can be read with or without an
 * accessor instance; NetworkAdapterMIAccessor calls GetCatalogRS directly. Query answers an empty
 * path with the accessor record and a collection record naming ServicePublication. The
 * ServicePublication path returns the rows themselves, and any other name throws
 * NotSupportedException.
 */
using Common;
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.MIF.Network;
using BRIVOTEC.MIF.Data.Network;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Abstract;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical.Elements;
using MIF;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;

namespace BRIVOTEC.MIF.Accessors
{
    internal class ServiceCatalogMIAccessor : IMIComponentAccessor
    {
        // Methods
        public static Catalog Read(IServiceCatalog catalog, string? propertyname = null)
        {
            // Materializes the lazy enumeration into a list, so the Catalog holds a snapshot
            // rather than a live view of the catalog.
            return new Catalog { Services = EnumerateServices(catalog).ToList() };
        }

        private static IEnumerable<ServicePublicationMI> EnumerateServices(IServiceCatalog catalog)
        {
            // Rows are yielded lazily, one per binding. For example, a name with 2 endpoints of 3
            // bindings each gives 6 rows sharing the same Name, while an endpoint with no bindings
            // gives none.
            foreach (string sname in catalog.Names)
            {
                foreach (ServiceEndpointDescriptor sep in catalog.Read(sname))
                {
                    foreach (AdapterData d in sep.Bindings)
                    {
                        yield return new ServicePublicationMI()
                        {
                            ServiceAddress = sep.ServiceAddress.ToString(),
                            AdapterAddress = d.AdapterAddress.ToString(),
                            Origin = sep.Origin.ToString(),
                            Expires = sep.ExpirationTime,
                            Name = sname
                        };
                    }
                }
            }
        }

        // Properties
        protected IServiceCatalog Catalog { get; }

        // Constructors
        public ServiceCatalogMIAccessor(IServiceCatalog catalog)
        {
            Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        }

        // Methods
        public Task<MIResult> Query(MIQuery query)
        {
            MIResult result = new();
            MIQueryAnalyzer qa = new(query);
            result.Origin = GetType().Name;

            if (qa.NumberOfSegments == 0)
            {
                result = result.WithRecordSet(GetSelfRS()).WithRecordSet(GetCollectionRS());
            }
            else if (qa.Names.First() is var name && string.Equals(name, "ServicePublication"))
            {
                result = result.WithRecordSet(GetCatalogRS());
            }
            else
            {
                throw new NotSupportedException($"E4126-02: service catalog does not support collection {name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}.");
            }

            return Task.FromResult(result);
        }

        public MIRecordSet GetSelfRS()
        {
            // Implementation reports this accessor's own assembly-qualified type name, not the
            // catalog's.
            return MIRecordSetFactory.CreateSelf(new ServiceCatalogMI { Implementation = GetType().AssemblyQualifiedName });
        }

        public MIRecordSet GetCollectionRS()
        {
            return MIRecordSetFactory.CreateCollection(new MICollection("ServicePublication"));
        }

        public MIRecordSet GetCatalogRS()
        {
            // Passes the iterator without materializing it, so the catalog is only read when that
            // sequence is enumerated.
            return MIRecordSetFactory.Create("ServicePublication", EnumerateServices(Catalog), MIRecordSetFlags.None);
        }
    }
}
