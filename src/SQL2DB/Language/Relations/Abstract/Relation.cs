/*
 * Base for boolean relations inside conditions; every relation is typed BIT, and each subclass
 * generates its own code.
 */
using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Relations.Abstract;

internal abstract class Relation : Bucket, IGenerateCode
{
    public abstract void Emit(StatementContext context);

    public override IDataType GetDataType()
    {
        return Factory.DataTypeFactory.BIT;
    }
}
