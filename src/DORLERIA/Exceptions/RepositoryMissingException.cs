using System;

namespace DORLERIA.Exceptions
{
	/// <summary>
	/// Thrown when an asset is accessed that is part of a collection (eg: package, subcollection) that has not been baselined.
	/// </summary>
	public class RepositoryMissingException : Exception
	{
		/// <summary>
		/// Takes only a message, so the cause cannot be chained.
		/// </summary>
		public RepositoryMissingException(string message) : base(message) { }
	}
}
