/*
 * Builds a codelet for a bucket by emitting, in order, the instruction of each SQLParameterInfo
 * among the parameters into a StatementContext and then transforming it. Other parameter objects
 * are ignored.
 */
using Common;

using SQL2DB.LogicalSchema;
using SQL2DB.Language;
using System.Linq;
using SQL2DB.Interfaces;
using SQL2DB.Engine;

namespace SQL2DB.CodeGeneration
{
    [ObjectFactory]
    class VirtualMachineCodeGenerator : IVirtualMachineCodeGenerator
    {
        public IDataEngineCodelet Generate(object bucket, params object[] parameters)
        {
            var c = new StatementContext(bucket);
            foreach(var pi in parameters.OfType<SQLParameterInfo>())
            {
                c.Emit(pi.Instruction);
            }
            return c.Transform();
        }
    }
}
