using Common;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Monitor.Attributes;
using MIF.Serialization;
using MIF.Serialization.Metadata.Conversion;

namespace MIF.Monitor.Data
{
}
