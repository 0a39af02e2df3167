using SQL2DB.DataTypes;
using SQL2DB.Op.Load;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// The NULL literal; its type is undefined until a conversion gives it one.
    /// </summary>
    internal class Null : Bucket, IGenerateCode
    {
        public Null() : base(new UndefinedDataType())
        {
        }

        protected override bool GetIsConstant() => true;

        public void Emit(StatementContext context)
        {
            context.Emit(new LoadNull());
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append("NULL");
        }
    }
}
