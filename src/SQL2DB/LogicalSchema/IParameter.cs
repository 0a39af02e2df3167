/*
 * Procedure parameter: an IVariable with a settable ParameterIndex and a DefaultValue.
 */
using Common;

namespace SQL2DB.LogicalSchema
{
    public interface IParameter : IVariable
    {
        public int ParameterIndex
        {
            get;set;
        }
        public object DefaultValue
        {
            get;
        }
    }
}
