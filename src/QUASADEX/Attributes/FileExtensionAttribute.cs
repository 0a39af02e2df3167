/*
 * Repeatable class attribute pairing a file extension string with an integer priority, so one
 * class can list several extensions.
 */
using System;

namespace QUASADEX.Attributes
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class FileExtensionAttribute : Attribute
	{
		public string Extension { get; private set; }

		public int Priority { get; private set; }

		/// <summary>
		/// Priority is 0 when the argument is omitted.
		/// </summary>
		public FileExtensionAttribute(string ext, int priority = 0)
		{
			Extension = ext;
			Priority = priority;
		}
	}
}
