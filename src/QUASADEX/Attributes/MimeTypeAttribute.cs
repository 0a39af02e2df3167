/*
 * Repeatable class attribute pairing a MIME type string with an integer priority that is 0 when
 * omitted.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class MimeTypeAttribute : Attribute
	{
		public string Mime { get; private set; }

		public int Priority { get; private set; }

		public MimeTypeAttribute(string mime, int priority = 0)
		{
			Mime = mime;
			Priority = priority;
		}
	}
}
