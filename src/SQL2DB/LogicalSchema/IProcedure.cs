/*
 * Procedure held in a schema: its lock requests, parameters, variables and return value, its SQL
 * text and parsed statements, plus GetByteCode and GetQueryPlan for the compiled form.
 */
using System.Collections.Generic;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
    public interface IProcedure : ICatalogSchemaObject
    {
        public IEnumerable<ILockRequest> Locks
        {
            get;
        }

        /// <summary>
        /// IParameter extends IVariable, so each parameter also has a Name, a DataType and a
        /// StackIndex.
        /// </summary>
        public IEnumerable<IParameter> Parameters
        {
            get;
        }

        public IEnumerable<IVariable> Variables
        {
            get;
        }

        public bool Replace
        {
            get;
        }

        public IVariable ReturnValue
        {
            get;
        }

        public string SQLText
        {
            get;
        }

        public IEnumerable<IStatement> Statements
        {
            get;
        }

        public byte[] GetByteCode();
        public string GetQueryPlan();
    }
}
