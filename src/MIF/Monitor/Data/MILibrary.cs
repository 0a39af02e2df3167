using Common.Configuration;
using Common.Logging;

using MIF.Abstract;
using MIF.Converters;
using MIF.Data;
using MIF.Data.RecordSets;
using MIF.Serialization;

namespace MIF.Monitor.Data
{
 }
