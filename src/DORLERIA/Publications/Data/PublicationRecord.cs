/*
 * Holds one stored publication: its anchor and content keys, raw content with its type and index,
 * publication time, repository location and signatures.
 */
#region Using directives

using System;
using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationRecord
{
	public byte[] AnchorKey;

	public byte[] Content;

	public byte[] ContentKey;

	public string ContentType;

	public string ContentIndex;

	public DateTime PublicationTime;

	public string RepositoryLocation;

	public List<PublicationSignature> Signatures;
}
