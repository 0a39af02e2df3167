/*
 * Holds the values parsed from a DAV request and renders them as debug text. These are depth,
 * If-None-Match tags, lock data, property find and patch requests, a timeout and the XML body.
 */
using System;
using System.Text;

using Common;
using Communication.Interfaces.DAV;

namespace Communication.Server.DAV.Data
{
	public class DAVRequestParameters
	{
		public int Depth { get; internal set; }

		public string Destination { get; private set; }

		public DAVXmlDocument Document { get; internal set; }

		public bool HasBody => Document != null;

		public string[] IfNoneMatch { get; internal set; }

		public DAVLockSpec LockInfo { get; internal set; }

		public string LockToken { get; internal set; }

		public DAVPropPatchParameters PropertyPatch { get; internal set; }

		public DAVPropFindParameters PropertyFind { get; internal set; }

		public TimeSpan? Timeout { get; internal set; }

		public DAVRequestParameters()
		{
		}

		/// <summary>
		/// Starts with the type name and a generic dump of the object, then appends a section only
		/// for values that are set; a zero Depth is left out, as is a null or empty IfNoneMatch.
		/// </summary>
		public string ToDebugString()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("[" + GetType().Name + "]:\n" + ObjectDebugFormatter.ToDebugString(this));
			if (0 < Depth)
			{
				stringBuilder.AppendLine();
				stringBuilder.Append("Depth: " + Depth.ToString());
			}
			// For a null array the lifted comparison 0 < null is false, so no separate null check
			// is needed before Length.
			if (0 < IfNoneMatch?.Length)
			{
				stringBuilder.AppendLine();
				stringBuilder.Append("IfNoneMatch: " + IfNoneMatch.ToSeparatorList());
			}
			if (Timeout.HasValue)
			{
				stringBuilder.AppendLine();
				stringBuilder.Append("Timeout: " + Timeout.ToString());
			}
			if (LockToken != null)
			{
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("LockToken: " + LockToken);
			}
			if (PropertyFind != null)
			{
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("[PropertyFind]");
				stringBuilder.Append(ObjectDebugFormatter.ToDebugString(PropertyFind));
			}
			if (PropertyPatch != null)
			{
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("[PropertyPatch]");
				stringBuilder.Append(ObjectDebugFormatter.ToDebugString(PropertyPatch));
			}
			if (LockInfo != null)
			{
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("[LockInfo]");
				stringBuilder.Append(ObjectDebugFormatter.ToDebugString(LockInfo));
			}
			if (Document != null)
			{
				stringBuilder.AppendLine();
				stringBuilder.AppendLine("[Document]");
				stringBuilder.Append(Document.ToDebugString());
			}
			return stringBuilder.ToString();
		}
	}
}
