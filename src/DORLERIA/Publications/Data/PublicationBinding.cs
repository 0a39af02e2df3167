/*
 * Records the outcome of binding a publication to one anchor in one repository, with its
 * disposition, time and any error text.
 */
#region Using directives

using System;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationBinding
{
	public byte[] AnchorKey;
	public PublicationBindingDisposition Disposition;
	public DateTime PublicationTime;
	public string RepositoryURI;
	public string ErrorMessage;
}
