namespace Communication.Client.SMTP.Implementation
{
	/// <summary>
	/// A client state that is told when a pending write has completed.
	/// </summary>
	public interface INotifyWriteCompletionRequested
	{
	}
}
