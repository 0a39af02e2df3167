/*
 * Converts replication records to and from a tagged binary form. Each record starts with a type
 * tag, continues with tag-value elements and ends with EndOfRecord. The writer omits optional
 * elements that are null or blank. The reader accepts elements in any order but rejects any tag it
 * does not handle. Four record types are handled: collection manifests, change sets, publication
 * manifest headers and protected publications. Reading wraps the input in a CryptoStream whose
 * transform comes from AcquireProtection, while writing goes straight to the stream.
 */
using

	System;
using

	System.IO;
using

	System.Linq;
using

	System.Collections.Generic;

using

	Common;

using

	Diag = System.Diagnostics;
using

	System.Security.Cryptography;

using

	DORLERIA.Security.Streams;
using

	DORLERIA.Streams.IO;
using

	DORLERIA.Publications.Data;
using

	DORLERIA.Replication.Data;
using

	DORLERIA.Streams.Serialization;

namespace

	DORLERIA.Replication;

[IncludeType(new Type[] { typeof(ReplicationSerializerExtensions) })]
public class ReplicationDataSerializer

{
	public ReplicationDataSerializer()
	{
	}

	public byte [] SerializeToArray(object argument)
	{
		using (var ms = new MemoryStream())
		{
			SerializeToStream(ms, argument);

			// MemoryStream.ToArray returns the bytes even if disposing the writer closed the
			// stream.
			return ms.ToArray();
		}
	}	
	
	public void SerializeToStream(Stream stream, object argument)
	{
		using (var sw = new SerializationWriter(stream))
		{
			SerializeToWriter(sw, argument);
		}
	}
	
	
	public void SerializeToWriter(SerializationWriter writer, object argument)
	{
		switch (argument)
		{
			case CollectionManifestPublication m:
			{
				writer.WriteTag(ReplicationElementTag.CollectionManifest4381);
			
				SerializeString(writer, ReplicationElementTag.CollectionURI, m.CollectionURI);
				// CollectionURI is required and DisplayName is optional; Repositories and
				// PublicationTime are not written, so a round trip loses them.
				SerializeString(writer, ReplicationElementTag.DisplayName, m.DisplayName, optional: true);
				break;
			}
			
			case ChangeSetPublication c:
			{
				writer.WriteTag(ReplicationElementTag.ChangeSet);
			
				// Both strings are optional; Sender, PublicationTime and ContentType are not
				// written and come back unset.
				SerializeString(writer, ReplicationElementTag.UserName, c.Author, optional: true);
				SerializeString(writer, ReplicationElementTag.ChangeSetIdentifier, c.ChangeSetIdentifier, optional: true);

				// ChangeSetTime is written only when it differs from default(DateTime), so a
				// default time is omitted and reads back as default.
				if (default(DateTime) != c.ChangeSetTime)
				{
					writer.WriteTag(ReplicationElementTag.ChangeSetTime);
					writer.WriteDateTime(c.ChangeSetTime);
				}

				// Locator is written without the optional check that the other elements get.
				writer.WriteTag(ReplicationElementTag.Locator);
				writer.WriteBuffer(c.EncodedLocator);

				break;
			}
			
			case PublicationManifestHeader m:
			{
				writer.WriteTag(ReplicationElementTag.Manifest);
			
				// The header's URI reuses the CollectionURI tag, and the reader maps it back to
				// URI for this record type.
				SerializeString(writer, ReplicationElementTag.CollectionURI, m.URI, optional: true);
				SerializeString(writer, ReplicationElementTag.ContentType, m.ContentType, optional: true);
				SerializeBuffer(writer, ReplicationElementTag.PublicationKey, m.PublicationKey, optional: true);
				SerializeBuffer(writer, ReplicationElementTag.Locator, m.EncodedLocator, optional: true);
				break;
			}
			
			case ProtectedPublication p:
			{
				writer.WriteTag(ReplicationElementTag.ProtectedPublication);
			
				SerializeString(writer, ReplicationElementTag.KeyIdentifier, p.KeyIdentifier, optional: true);
				SerializeBuffer(writer, ReplicationElementTag.ContentKey, p.KeySource?.ContentKey, optional: true);
				// A null KeySource leaves out both the content key and the locations. Locations
				// are joined with ';' here and split on ';' when read.
				SerializeString(writer, ReplicationElementTag.RepositoryLocations, p.KeySource?.Locations?.ToSeparatorList(";"), optional: true);
				SerializeBuffer(writer, ReplicationElementTag.Content, p.ProtectedContent, optional: true);
				break;
			}
		
			default:

				throw new NotSupportedException($"E4266-05: DORLERIA replication could not serialize [{argument}].");
		}

		// Every supported record ends with EndOfRecord, because the default case throws before
		// this line is reached.
		writer.WriteTag(ReplicationElementTag.EndOfRecord);
	}

	public T DeserializeFromReader<T>(SerializationReader reader)
	{
		ReplicationElementTag tag;
		object 				  result;

		// The first tag chooses the record type, and each inner loop then reads tag-value pairs
		// until EndOfRecord.
		switch (tag = reader.ReadTag())
		{
			case ReplicationElementTag.CollectionManifest4381:

				result = new CollectionManifestPublication();
				
				// Elements may arrive in any order; a repeated tag overwrites the earlier value.
				while(ReplicationElementTag.EndOfRecord != (tag = reader.ReadTag()))
				{
					switch (tag)
					{
						case ReplicationElementTag.CollectionURI:
							
							((CollectionManifestPublication) result).CollectionURI = reader.ReadString();
							break;

						case ReplicationElementTag.DisplayName:
							((CollectionManifestPublication) result).DisplayName = reader.ReadString();
							break;

						default:
							throw UnacceptedTag(tag);
					}
				}
				break;
			
			case ReplicationElementTag.ChangeSet:

				result = new ChangeSetPublication();
				
				while(ReplicationElementTag.EndOfRecord != (tag = reader.ReadTag()))
				{
					switch (tag)
					{
						case ReplicationElementTag.ChangeSetIdentifier:

							((ChangeSetPublication)result).ChangeSetIdentifier = reader.ReadString();
							break;

						case ReplicationElementTag.ChangeSetTime:

							((ChangeSetPublication)result).ChangeSetTime = reader.ReadDateTime();
							break;

						case ReplicationElementTag.UserName:

							((ChangeSetPublication)result).Author = reader.ReadString();
							break;

						case ReplicationElementTag.Locator:

							((ChangeSetPublication)result).EncodedLocator = reader.ReadBuffer();
							break;
						
						default:
							throw UnacceptedTag(tag);
					}
				}
				break;
			
			case ReplicationElementTag.Manifest:

				result = new PublicationManifestHeader();

				while(ReplicationElementTag.EndOfRecord != (tag = reader.ReadTag()))
				{
					switch (tag)
					{
						case ReplicationElementTag.CollectionURI:

							((PublicationManifestHeader)result).URI = reader.ReadString();
							break;

						case ReplicationElementTag.ContentType:

							((PublicationManifestHeader)result).ContentType = reader.ReadString();
							break;

						case ReplicationElementTag.Locator:

							((PublicationManifestHeader)result).EncodedLocator = reader.ReadBuffer();
							break;

						case ReplicationElementTag.PublicationKey:

							((PublicationManifestHeader)result).PublicationKey = reader.ReadBuffer();
							break;
						
						default:
				
							throw UnacceptedTag(tag);
					}
				}
		
				break;
			
			case ReplicationElementTag.ProtectedPublication:

				result = new ProtectedPublication();
				
				while(ReplicationElementTag.EndOfRecord != (tag = reader.ReadTag()))
				{
					switch (tag)
					{
						case ReplicationElementTag.KeyIdentifier:

							((ProtectedPublication)result).KeyIdentifier = reader.ReadString();
							break;

						case ReplicationElementTag.Content:

							((ProtectedPublication)result).ProtectedContent = reader.ReadBuffer();
							break;

						case ReplicationElementTag.ContentKey:

							ProtectedPublication pp = (ProtectedPublication)result;

							// Whichever of ContentKey or RepositoryLocations arrives first creates
							// KeySource, and the other reuses it, so both orders fill one shared
							// object.
							pp.KeySource = pp.KeySource ?? new();
							pp.KeySource.ContentKey = reader.ReadBuffer();
							break;
			
						case ReplicationElementTag.RepositoryLocations:

							pp = (ProtectedPublication)result;
							pp.KeySource = pp.KeySource ?? new();
							pp.KeySource.Locations = reader.ReadString().Split(';').ToList();
							break;
			
						default:
							throw UnacceptedTag(tag);
					}
				}
				break;

			default:
				throw UnacceptedTag(tag);
		}

		// The record type in the data must match T; for example, reading a ChangeSet as
		// CollectionManifestPublication throws only after the whole record has been consumed.
		if (result is T inst)
		{
			return inst;
		}
		else
		{
			throw new ArgumentException($"E4270-06: serializer expected [{typeof(T).Name}], got [{result}].");
		}
	}

	public T DeserializeFromStream<T>(Stream stream)
	{
		// The reader sees the bytes produced by the AcquireProtection transform over the input,
		// and all three wrappers are disposed when reading ends.
		using (var pt = AcquireProtection(false))

		using (var cs = new CryptoStream(stream, pt, CryptoStreamMode.Read))

		using (var sr = new SerializationReader(cs))
		{
			return DeserializeFromReader<T>(sr);
		}
	}
	
	public T DeserializeFromBuffer<T>(byte[] buffer)
	{
		// The buffer must hold exactly one record's worth of bytes at its start; anything after
		// EndOfRecord is ignored.
		using (var ms = new MemoryStream(buffer))
		{
			return DeserializeFromStream<T>(ms);
		}
	}
	
	public void DeserializeFromBuffer<T>(byte[] buffer, out T result)
	{
		result = DeserializeFromBuffer<T>(buffer);
	}

	ICryptoTransform AcquireProtection(bool protecting)
	{
		// Each call returns a new transform, which the caller owns and disposes.
		return new ProtectionIdentityTransform();
	}

	void SerializeString(SerializationWriter writer, ReplicationElementTag tag, string value, bool optional = false)
	{
		// Blank strings count as missing. For example, "  " with optional false throws E4266-20,
		// while " abc " is written as "abc".
		var argument = NormalizeString(value);
			
		if (argument != null)
		{
			writer.WriteTag(tag);
			writer.Write(argument);
		}
		else if (!optional)
		{
			throw new ApplicationException($"E4266-20: element {tag} required.");
		}
	}	
	
	void SerializeBuffer(SerializationWriter writer, ReplicationElementTag tag, byte[] data, bool optional = false)
	{
		// Only null counts as missing here; an empty array is still written with its tag.
		if (data != null)
		{
			writer.WriteTag(tag);
			writer.WriteBuffer(data);
		}
		else if (!optional)
		{
			throw new ApplicationException($"E4381-13: element {tag} required.");
		}
	}
	
	string NormalizeString(string argument)
	{
		if (!string.IsNullOrWhiteSpace(argument))
		{
			return argument.Trim();
		}
		else
		{
			return null;
		}
	}	
	
	Exception UnacceptedTag(ReplicationElementTag tag)
	{
		// Throws the exception directly, so a `throw UnacceptedTag(tag)` at a call site raises
		// this ArgumentException.
		throw new ArgumentException($"E4266-09: serialization tag [{tag}] was not accepted.");
	}
}
