/*
 * Interface marked with Common.ObjectFactory that turns a procedure object plus any number of
 * parameter objects into an IDataEngineCodelet.
 */
using SQL2DB;
using SQL2DB.Op;
using SQL2DB.Op.Aggregate;
using SQL2DB.Op.Cursor;
using SQL2DB.Op.Load;
using SQL2DB.Op.Record;
using SQL2DB.Op.Schema;
using SQL2DB.Op.Spooler;
using SQL2DB.Interop;

namespace SQL2DB.Interfaces
{      
    [Common.ObjectFactory]
    public interface IVirtualMachineCodeGenerator
    {
        public IDataEngineCodelet Generate(object procedure, params object[] parameters);
        
    }
}
