/*
 * Record field tied to the IParameter it carries.
 */
using SQL2DB.PhysicalSchema;

namespace SQL2DB.LogicalSchema
{
    public interface IProcedureParameterField : IRecordField
    {
        public IParameter Parameter
        {
            get;
        }
    }
}
