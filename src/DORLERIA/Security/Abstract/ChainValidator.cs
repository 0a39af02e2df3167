/*
 * Abstract base for chain validators: subclasses supply the certificate chain and its status
 * flags, and the base derives validity from whether the chain getter returns null. Build reads
 * that getter once and turns any exception into a logged warning and false. Trace, Warning and
 * TruncateNameForTrace are logging helpers for subclasses, switched on by trace flags read from
 * ClassTrace.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Security.Data;
using Common;
using System.Security.Cryptography.X509Certificates;

namespace DORLERIA.Security.Abstract;

public abstract class ChainValidator: IChainValidator
{
    public ChainOptions           Options { get; set; } = new();
    public abstract X509Certificate2[] CertificateChain { get; }
    public abstract IEnumerable<X509ChainStatusFlags> Status { get; }
    /// <summary>
    /// Reads CertificateChain directly, so unlike Build an exception thrown by the getter reaches
    /// the caller.
    /// </summary>
    public bool   IsValid => CertificateChain != null;

    protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateChainTraceFlag));
    protected virtual bool ShowSummary => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateSummaryTraceFlag));
    protected virtual bool IgnoreCertStore => ClassTrace.IsTraceEnabled(typeof(DORLERIACertificateIgnoreCertStoreTraceFlag));
    /// <summary>
    /// Warnings follow the chain trace flag unless a subclass overrides this.
    /// </summary>
    protected virtual bool ShowWarnings => Verbose;

    public override string ToString()
    {
        return GetType().Name;
    }

    protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
    {
        if (condition)
        {
            // The header pads ToString, the runtime type name, to 30 characters so messages from
            // different validators line up.
            Log.Create(severity)
                .WithHeader("[{0,-30}] {1}", this, message)
                .WithData(data)
                .Submit();
        }
    }

    protected void Trace(bool condition, string message, params object[] data)
    {
        Trace(condition, LogSeverity.debug, message, data);
    }

    protected void Warning(bool condition, string message, params object[] data)
    {
        if (condition)
        {
            Trace(true, LogSeverity.warning, message, data);
        }
    }

    protected void Warning(string message, params object[] data)
    {
        Trace(true, LogSeverity.warning, message, data);
    }
    protected string TruncateNameForTrace(string argument)
    {
        argument = argument ?? string.Empty;
        // Names longer than 40 characters become their first 37 characters plus "...": a
        // 50-character name yields 40 characters. A 40-character name is kept as is, and null
        // becomes empty.
        argument = 40 < argument.Length ? (argument.Substring(0, 37) + "...") : argument;

        return argument;
    }

    protected virtual void PostValidateChain(X509Certificate2[] list, X509Chain chain)
    {
    }

    public bool Build()
    {
        try
        {
            var certificateChain = CertificateChain;

            return certificateChain != null;
        }
        catch (Exception e)
        {
            Warning("W4812-07: chain validation failed: " + e.Message, e);

            return false;
        }
    }
}
