/*
 * Holds a list of CPKs; a group member status fills it with its CPK when one is present.
 */
using System.Collections.Generic;

namespace DORLERIA.Security.Data
{
	public class CollectionProtectionKeySet
	{
		public List<ICollectionProtectionKey> CPKs; // CPKs
	}
}
