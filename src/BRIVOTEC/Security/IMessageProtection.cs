namespace BRIVOTEC.Security
{
	/// <summary>
	/// Provides identifeir generation and validity checking for receive messages
	/// </summary>
	public interface IMessageProtection
	{
		/// <summary>
		/// Generates identifiers for outgoing messages, which VerifySequenceNumber later checks on
		/// receipt.
		/// </summary>
		long GenerateSequenceNumber();
		/// <summary>
		/// Returns false for a number that should not be accepted for a received message.
		/// </summary>
		bool VerifySequenceNumber(long argument);
	}
}
