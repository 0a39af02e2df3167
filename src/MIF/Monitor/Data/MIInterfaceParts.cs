using Common;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Serialization;

namespace MIF.Monitor.Data
{
}
