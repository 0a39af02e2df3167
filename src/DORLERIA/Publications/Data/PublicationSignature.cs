/*
 * One signature's user name, raw data and disposition, and any error recorded for it.
 */
#region Using directives

using System;

#endregion

namespace DORLERIA.Publications.Data;

public class PublicationSignature
{
	public string UserName;
	public object OriginalData;
	public SignatureDisposition Disposition;
	public Exception Error;
}
