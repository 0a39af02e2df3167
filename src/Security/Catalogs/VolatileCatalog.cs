using System.Collections.Generic;
using System.Linq;
using Common;
using Security.Catalogs.Abstract;
using Security.Interfaces.Catalogs;

namespace Security.Catalogs
{
    /// <summary>
    /// In-memory catalog: records are kept by key id for the life of the object, and Commit has
    /// nothing to write.
    /// </summary>
    public class VolatileCatalog : Catalog
    {
        private readonly Dictionary<byte[], CatalogKeyRecord> _records = new Dictionary<byte[], CatalogKeyRecord>(new ByteArrayComparer());

        public override IEnumerable<CatalogKeyRecord> Read()
        {
            lock (SyncRoot)
            {
                return _records.Values.ToList();
            }
        }

        public override void Update(CatalogKeyRecord record)
        {
            lock (SyncRoot)
            {
                _records[record.KeyID] = record;
            }
            Trace(ShowVerbose, "M3506-15: update record", record.KeyID.ToHex());
        }

        public override void Delete(byte[] keyid)
        {
            lock (SyncRoot)
            {
                _records.Remove(keyid);
            }
        }

        public override void Commit()
        {
        }
    }
}
