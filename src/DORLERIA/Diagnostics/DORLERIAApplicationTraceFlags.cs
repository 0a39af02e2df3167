using Common;

namespace DORLERIA.Diagnostics;

/// <summary>
/// Controls debug trace that occurs if warning conditions occur.
/// </summary>
public class
    DORLERIAWarningsTraceFlag : DORLERIAApplicationTraceFlag
{
}

/// <summary>
/// Controls debug trace that occurs if warning conditions occur in the
/// Instruction class.
/// </summary>
public class
    DORLERIAInstructionVerboseTraceFlag : DORLERIAApplicationTraceFlag
{
}

/// <summary>
/// Controls debug trace that occurs if warning conditions occur in the
/// Manifest Builder.
/// </summary>
public class
    DORLERIAManifestBuilderValidationTraceFlag : DORLERIAApplicationTraceFlag
{
}

/// <summary>
/// Trace enable flag for all DORLERIACubeDriver IO
/// </summary>
public class
    DORLERIACubeDriverIOTraceFlag : DORLERIAApplicationTraceFlag
{
}
