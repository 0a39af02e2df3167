using SQL2DB.LogicalSchema;
using SQL2DB.Op.Load;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A data type given as a function argument, the target of CONVERT(type, value); it pushes the
    /// type id as an INT, which the engine reads as the type to convert to.
    /// </summary>
    internal class DataTypeReference : Bucket, IGenerateCode
    {
        public DataTypeReference(IDataType datatype) : base(datatype)
        {
        }

        protected override bool GetIsConstant() => true;

        public void Emit(StatementContext context)
        {
            context.Emit(new LoadInt32((int)BucketDataType.TypeID));
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append(BucketDataType.GetReparseableString());
        }
    }
}
