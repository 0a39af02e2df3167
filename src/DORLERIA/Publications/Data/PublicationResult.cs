/*
 * Describes the outcome of publishing one piece of content, with its bindings, keys, change set,
 * index and signatures. A bucket pairs one binding with its publication, and a collection groups
 * results with announcement notifications.
 */
#region Using directives

using DORLERIA.Changes;
using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationResult
{
	public List<PublicationBinding> Bindings;

	public byte[] ContentKey;

	public string ContentType;

	public ChangeSet ChangeSet;

	public string Index;

	public List<PublicationSignature> Signatures;
}

public class PublicationResultBucket
{
	public PublicationBinding Binding { get; }
	public PublicationResult Publication { get; }

	/// <summary>
	/// The constructor is internal, so buckets can only be created inside this assembly.
	/// </summary>
	internal PublicationResultBucket(PublicationBinding binding, PublicationResult publication)
	{
		Binding = binding;
		Publication = publication;
	}
}

public class PublicationResultCollection
{
	public List<PublicationResult> Results;
	public List<AnnouncementResult> Notifications;
}
