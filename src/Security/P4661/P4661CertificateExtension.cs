/*
 * Builds and reads a non-critical X.509 extension that carries two string lists, service names and
 * repository locations, under a fixed OID. One constructor takes the lists and BER-encodes them
 * into RawData at once. The other stores raw bytes and decodes them back into the lists. TryParse
 * wraps that constructor so that malformed bytes yield null and a logged warning instead of an
 * exception. The encoding is a SEQUENCE of up to two context-specific elements, [1] for services
 * and [2] for repositories, each wrapping a SEQUENCE of UTF8Strings; an empty list is left out
 * rather than written empty.
 */
using Common;
using Serialization.BER;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.P4661
{
	public class P4661CertificateExtension : X509Extension
	{
		public const string OidText = "1.3.6.1.4.1.64584.4994.1";

		public string[] ServiceNames { get; }
		public string[] RepositoryLocations { get; }

		public P4661CertificateExtension(IEnumerable<string> servicenames, IEnumerable<string> repositorynames)
		{
			Oid = new Oid(OidText);
			Critical = false;

			// Null inputs become empty arrays, so after this constructor neither property is null.
			ServiceNames = servicenames?.ToArray() ?? new string[] { };
			RepositoryLocations = repositorynames?.ToArray() ?? new string[] { };

			// Must run after both properties are set, because EncodeToNode reads them to build
			// RawData.
			Encode();
		}

		public P4661CertificateExtension(byte[] rawdata)
		{
			// RawData must be assigned before Decode, which parses it.
			RawData = rawdata;
			(var servicenames, var repositorynames) = Decode();
			// Either list can be null here when its tag was absent from the bytes, unlike the
			// other constructor.
			ServiceNames = servicenames;
			RepositoryLocations = repositorynames;
		}

		public static P4661CertificateExtension TryParse(byte[] rawdata)
		{
			try
			{
				return new P4661CertificateExtension(rawdata);
			}
			catch (Exception ex)
			{
				Log.CreateWarning().WithHeader("E4995-04: certificate extension parsing error:").WithExceptionData(ex).WithStackTrace().Submit();
				return null;
			}
		}

		private ObjectIdentifier ID => ObjectIdentifier.Parse(OidText);
		private string DisplayName => "P4661 DORLERIA Service Parameters";

		private BERNode ToNode()
		{
			return EncodeToNode();
		}

		private void Encode()
		{
			RawData = EncodeToNode().GetOuterBytes();
		}

		private BERNode EncodeToNode()
		{
			var snode = IsListNullOrEmpty(ServiceNames) ? null : BERNode.CreateContextSpecific(1, EncodeStringList(ServiceNames));
			var rnode = IsListNullOrEmpty(RepositoryLocations) ? null : BERNode.CreateContextSpecific(2, EncodeStringList(RepositoryLocations));
			// OfType drops the null placeholders, so with both lists empty the result is an empty
			// SEQUENCE.
			return BERNode.CreateSequence(new BERNode[] { snode, rnode }.OfType<BERNode>().ToArray());
		}

		private bool IsListNullOrEmpty(string[] slist)
		{
			return (slist == null || slist.Length == 0);
		}

		private BERNode EncodeStringList(string[] slist)
		{
			return BERNode.CreateSequence(slist.Select(e => BERNode.CreateUTF8String(e)).ToArray());
		}

		private (string[] ids, string[] repo) Decode()
		{
			string[] ids = null;
			string[] repo = null;

			// Primitive or non-context children and unknown tag numbers are skipped; a repeated
			// tag number overwrites the earlier list.
			foreach (var node in BERNode.Parse(RawData).Nodes)
			{
				if (node.Tag.Class == TagClass.CONTEXT && node.Tag.IsConstructed)
				{
					// Only the first child is read, and an element with no children makes First
					// throw, which TryParse turns into null.
					var x = node.Nodes.First();
					switch (node.Tag.Number)
					{
						case 1: ids = DecodeStringList(x); break;
						case 2: repo = DecodeStringList(x); break;
						default: break;
					}
				}
			}

			return (ids, repo);
		}

		private string[] DecodeStringList(BERNode u)
		{
			// A bare UTF8String is accepted as a one-item list, although EncodeStringList always
			// writes a SEQUENCE; any other tag yields null.
			if (u.Tag == UniversalTags.UTF8String) { return new string[] { u.GetUTF8String() }; }
			if (u.Tag == UniversalTags.SEQUENCE) { return u.Nodes.Select(e => e.GetUTF8String()).ToArray(); }
			return null;
		}
	}
}
