using System;

namespace DRATAVEL.Data
{
	/// <summary>
	/// What a query fetches besides the records, combined into QueryParameters.Fetch.
	/// </summary>
	[Flags]
	public enum QueryFetch
	{
		ShowDetails = 1,
		ShowSignatures = 2
	}
}
