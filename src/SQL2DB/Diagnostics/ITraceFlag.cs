namespace SQL2DB.Diagnostics;

/// <summary>
/// Marks a class as a trace flag that can be switched on by name.
/// </summary>
public interface ITraceFlag
{
}
