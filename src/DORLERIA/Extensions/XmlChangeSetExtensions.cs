/*
 * Adds a ToXml extension on ChangeSet that serializes it with XmlChangeSetSerializer into a memory
 * stream and reads that stream back as a string.
 */
using DORLERIA.Changes;
using DORLERIA.Interfaces;
using DORLERIA.Serialization;
using Common;
using System.IO;

namespace DORLERIA.Extensions
{
	public static class XmlChangeSetExtensions
	{
		public static string ToXml(this ChangeSet cset)
		{
			var css = new XmlChangeSetSerializer(true);
			using var ms = new MemoryStream();
			css.Write(cset, ms);
			// Rewinds after writing; without this the reader would start at the end and return an
			// empty string.
			ms.Position = 0;
			using var reader = new StreamReader(ms);
			return reader.ReadToEnd();
		}
	}
}
