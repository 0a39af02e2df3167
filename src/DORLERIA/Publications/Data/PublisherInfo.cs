/*
 * Names a publisher, with a publication time and an integer version.
 */
#region Using directives

using System.Security.Cryptography;

#endregion

namespace DORLERIA.Publications.Data;

public class PublisherInfo
{
	public string PublisherName;

	public System.DateTime PublicationTime;

	public int Version;
}
