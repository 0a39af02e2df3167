/*
 * Engine exposing its SQL compiler through the Parser property.
 */
using Common;
using SQL2DB.BlockDevices;
using SQL2DB.LogicalSchema;
using SQL2DB.Records;

namespace SQL2DB.Interfaces
{
    public interface IEngine
    {
        SQL2DB.ISQLCompiler Parser { get; }
    }
}
