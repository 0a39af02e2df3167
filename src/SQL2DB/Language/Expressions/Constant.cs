/*
 * Represents a literal in an SQL expression and turns it into the load instruction for its token
 * kind and data type. Constancy is always true, and the reparseable text writes the token back
 * unchanged.
 */
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Extensions;
using SQL2DB.Factory;
using SQL2DB.LogicalSchema;
using SQL2DB.Op.Load;
using SQL2DB.PhysicalSchema;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A literal number, string, float or binary value, typed by <see cref="Syntax.ConstantSyntax"/>;
    /// it emits the load instruction of its kind.
    /// </summary>
    internal class Constant : Bucket, IGenerateCode
    {
        /// <summary>
        /// The INT value 0.
        /// </summary>
        public static Constant Zero => new Constant(new Number(0), DataTypeFactory.INT);

        public Token Token { get; }

        public Constant(Token token, IDataType datatype) : base(datatype)
        {
            Token = token;
        }

        protected override bool GetIsConstant() => true;

        public void Emit(StatementContext context)
        {
            switch (Token)
            {
                // This BIGINT guard must come before the plain Number case, which would otherwise
                // catch every number and parse it as a 32-bit value.
                case Number when BucketDataType.TypeID == DataTypeIdentifier.BIGINT:
                    context.Emit(new LoadInt64(long.Parse(Token.Value)));
                    break;
                case Number:
                    context.Emit(new LoadInt32(int.Parse(Token.Value)));
                    break;
                // Float and binary tokens load from their Data rather than from their text.
                case FloatValue f:
                    context.Emit(new LoadFloat(f.Data));
                    break;
                case BinaryValue b:
                    context.Emit(new LoadBinary((DataType)BucketDataType, b.Data));
                    break;
                // Any other token, such as a string literal, loads its text as a string.
                default:
                    context.Emit(new LoadString(Token.Value));
                    break;
            }
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Write(Token);
        }
    }
}
