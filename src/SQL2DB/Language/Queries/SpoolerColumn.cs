/*
 * A value read from a numbered field of a spooler; emitting it produces one SpoolerGetField for
 * that spooler and field.
 */
namespace SQL2DB.Language.Queries;

using SQL2DB.Diagnostics;
using SQL2DB.Language.Abstract;
using SQL2DB.Op.Cursor;
using SQL2DB.Op.Spooler;

internal class SpoolerColumn: Bucket, IGenerateCode
{
    public int FieldId { get; }
    public SpoolerCreate Spooler { get; }

    public SpoolerColumn(SpoolerCreate spooler, int fieldid)
    {
        // Field ids must be greater than zero.
        RuntimeChecking.Check(fieldid > 0);
        this.FieldId = fieldid;
        this.Spooler = spooler;
    }

    public void Emit(StatementContext context)
    {
        context.Emit(new SpoolerGetField(this.Spooler, this.FieldId));
    }
}
