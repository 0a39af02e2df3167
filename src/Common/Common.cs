/*
 * Shared enumerations for log severity, handling of non-ASCII command buffer text, and string
 * quoting styles.
 */
namespace Common
{
	/// <summary>
	/// Values are spaced from none = 1 up to never = 1000, so severities can be compared by number;
	/// unspecified has no explicit value and, as the first member, is 0.
	/// </summary>
	public enum LogSeverity
	{
		unspecified,
		none = 1,
		output = 50,
		echo = 70,
		forward = 90,
		performance = 91,
		discarded = 92,
		debug = 100,
		restraint = 105,
		network = 110,
		basic = 115,
		status = 120,
		test = 140,
		security = 160,
		thread = 170,
		highlight = 180,
		pimp = 181,
		confer = 190,
		information = 200,
		cache = 230,
		indication = 240,
		success = 250,
		warning = 300,
		except = 350,
		error = 400,
		never = 1000
	}

	public enum CommandBufferNormalization
	{
		IgnoreNonAscii,
		FailNonAscii,
		Unicode
	}



	public enum QuoteFormat
	{
		SingleQuoteEscapeDuplicate,
		DoubleQuoteEscapeDuplicate,
		DoubleQuoteCStyle,
		ResourceIdentifier, // Xml, Html
		RFC822AddrSpec // Miscellaneous
	}

}
