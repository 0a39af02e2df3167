/*
 * Base for shell instructions, with verbosity and logging helpers. Verbose is true when set, or
 * when tracing is enabled for the instruction verbose flag or for the instruction's own type.
 * ShowWarnings also turns on with the warnings trace flag. Log headers show the type name padded
 * to 30 characters before the message.
 */
using Common;
using DORLERIA.Collections;
using DORLERIA.Diagnostics;
using DORLERIA.Repositories;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Abstract;

public abstract class InstructionModelAsync : IInstruction
{
    bool _verbose;

    protected static IRepositoryManager RM => RepositoryManager.Instance;

    public abstract Task ExecuteAsync(IInstructionContext ic);

    public virtual bool Verbose
    {
        get => IsVerbose();
        // Setting false does not silence an instruction, because the getter still ORs in the trace
        // flags.
        set => _verbose = value;
    }
    protected bool ShowWarnings => Verbose || Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAWarningsTraceFlag));
    protected virtual bool IsVerbose() => _verbose || Common.ClassTrace.IsTraceEnabled(typeof(DORLERIAInstructionVerboseTraceFlag)) || Common.ClassTrace.IsTraceEnabled(this.GetType());

    protected void SetVerbose(bool verbose) => _verbose = verbose;

    public override string ToString() => GetType().Name;

    protected void Trace(bool condition, Common.LogSeverity severity, string message, params object[] data)
    {
        if (condition)
            Common.Log
                .Create(severity)
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit();
    }

    protected void Trace(bool condition, string message, params object[] data)
    {
        if (condition)
            Trace(condition, Common.LogSeverity.debug, message, data);
    }

    protected void Warning(bool condition, string message, params object[] data)
    {
        if (condition)
            Common.Log
                .CreateWarning()
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit();
    }

    /// <summary>
    /// Without a message, the exception names the instruction by its type name through ToString.
    /// </summary>
    protected void Check(bool condition, string message = null)
    {
        if (!condition)
            throw new System.ApplicationException(message ?? ("M4940-05: instruction [" + this + "] check error."));
    }
}
