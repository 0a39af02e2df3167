/*
 * Carries the repositories, anchor kind, queue identifier and security context that describe a
 * channel, as plain fields with no checks.
 */
#region Using directives

using Security.Context;
using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class ChannelParameters
{
	public List<IRepositoryLocator> Repositories;
	public string AnchorKind;
	public string QueueIdentifier;
	public ISecurityContext Security;
}
