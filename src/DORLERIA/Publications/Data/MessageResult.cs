/*
 * Flattens what is known about one message into public fields: content and publication keys,
 * conversation and reply links, timing, signer and signature state, display text, intent and
 * origin. MessageResultCollection wraps a list of such results together with a separate total
 * count.
 */
#region Using directives

using DORLERIA.Manifest;
using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class MessageResult
{
	public byte[] ContentKey;

	public string ConversationRoot;

	public string CollectionURI;

	public string CollectionTemplate;

	public MessageDisposition Disposition;

	public string ForwardedFrom;

	public string InResponseTo;

	public System.DateTime LastModified;

	public byte[] PublicationKey;

	public string PublicationIdentifier;

	public System.DateTime PublicationTime;

	public string Recipient;

	public string SignerUserName;

	public SignatureDisposition SignatureDisposition;

	public string DisplayName;

	public string Description;

	public string MessageIntent;

	public PublicationRecord Record;

	public MessageOrigin Origin;
}

public class MessageResultCollection
{
	public List<MessageResult> Messages;

	public int TotalCount;
}
