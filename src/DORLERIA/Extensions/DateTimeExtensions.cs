using System;
using System.Diagnostics.Contracts;
using Common;

namespace DORLERIA.Extensions
{
	public static class DateTimeExtensions
	{
    /// <summary>
    ///   Encodes the specified instant using [<see cref="DateTimeEncoding.EncodeU10"/>].
    /// </summary>
		public static string Encode(this DateTime t)
      => DateTimeEncoding.EncodeU10(t);

		/// <summary>
		/// A missing value is printed as the literal "(null)" instead of throwing, which keeps log
		/// output readable.
		/// </summary>
		public static string Encode(this DateTime? t)
      => t.HasValue ? t.Value.Encode() : "(null)";
	}
}
