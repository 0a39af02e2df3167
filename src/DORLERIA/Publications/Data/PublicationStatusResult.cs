/*
 * Wraps a list of publication status records that are returned together.
 */
#region Using directives

using System.Collections.Generic;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationStatusResult
{
	public List<PublicationStatusRecord> Records;
}
