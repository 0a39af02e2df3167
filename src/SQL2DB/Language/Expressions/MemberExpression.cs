using SQL2DB.Language.Abstract;
using SQL2DB.Language.Queries;
using SQL2DB.Tokens;

namespace SQL2DB.Language.Expressions
{
    /// <summary>
    /// A qualified column, "t.c": Name is the qualifier, Member what it qualifies. It resolves
    /// the qualifier as a table alias of the context, and the member within that alias.
    /// </summary>
    internal class MemberExpression : ColumnReference, ISQLResolutionItem
    {
        public ColumnReference Member { get; }

        public MemberExpression(string name, ColumnReference member) : base(new Identifier(name))
        {
            Member = member;
        }

        object ISQLResolutionItem.Validate(ISQLResolutionContext nc)
        {
            var alias = (ISQLResolutionContext)nc.GetAlias(Name);
            return alias.Validate(Member);
        }

        public override void GetReparseableString(IRewriteContext sb)
        {
            sb.Append(Name + ".");
            Member.GetReparseableString(sb);
        }
    }
}
