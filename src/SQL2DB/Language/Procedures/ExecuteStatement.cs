/*
 * Represents an EXECUTE of another procedure, with its argument list and an optional variable that
 * receives the result. Validate resolves the procedure by name and copies its locks into the
 * enclosing procedure. Emit then pushes each argument and emits a call that carries the argument
 * count, followed by a store into the result variable when there is one.
 */
namespace SQL2DB.Language.Procedures;

using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.Op.Execute;
using SQL2DB.Op.Variables;

internal class ExecuteStatement : Statement
{
    /// <summary>
    /// Starts as an empty list, so a call without arguments renders and emits no argument code.
    /// </summary>
    public ValueList Arguments { get; set; }
    public string? ProcedureName { get; set; }
    public VariableReference? Result { get; set; }

    public IProcedure? Procedure { get; private set; }

    public ExecuteStatement()
    {
        this.Arguments = new ();
    }

    /// <summary>
    /// Renders as "EXECUTE result = name a, b": the first argument follows a space and later ones
    /// follow ", ".
    /// </summary>
    public override void GetReparseableString(IRewriteContext sb)
    {
        sb.Append("EXECUTE ");
        if (Result is not null)
        {
            Result.GetReparseableString(sb);
            sb.Append(" = ");
        }
        sb.Append(ProcedureName);
        if (Arguments.Any())
        {
            string separator = " ";
            foreach (var arg in Arguments)
            {
                sb.Append(separator);
                arg.GetReparseableString(sb);
                separator = ", ";
            }
        }
    }

    public override void Validate(ISQLResolutionContext nc)
    {
        if (Result is not null)
        {
            Result.Validate(nc);
        }
        // The resolution context must itself be a Procedure, because the cast below adds the
        // callee's locks to the caller's lock set.
        this.Procedure = nc.GetProcedure(ProcedureName);
        ((Procedure)nc).RegisterLocks(this.Procedure.Locks);
        foreach (var arg in this.Arguments)
        {
            arg.Validate(nc);
        }
    }

    public override void Emit(StatementContext context)
    {
        // Arguments are pushed left to right; the execute instruction gets only the count, so the
        // order on the stack has to match the callee's parameter order.
        foreach(var arg in this.Arguments.AsEnumerable())
        {
            context.Emit(arg);
        }
        if (Result == null)
        {
            context.Emit(new ExecuteNoResult(ProcedureName!, Arguments.Count));
        }
        else
        {
            context.Emit(new ExecuteWithResult(ProcedureName!, Arguments.Count));
            // ExecuteWithResult leaves the return value on the stack, and VariableSet pops it into
            // the result variable.
            context.Emit(new VariableSet(Result.Variable));
        }
    }
}
