/*
 * Records how a message channel is bound: its anchor key and kind, owner, queue identifier,
 * repository list and the time of the last attachment.
 */
#region Using directives

using System;
using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class MessageChannelBinding
{
	public byte[] AnchorKey;

	public string OwnerName;

	public string AnchorKind;

	public string QueueIdentifier;

	public DateTime LastAttachment;

	public List<string> Repositories;
}
