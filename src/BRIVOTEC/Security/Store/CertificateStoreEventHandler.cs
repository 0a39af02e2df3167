using System;


namespace BRIVOTEC.Security.Store
{
	/// <summary>
	/// Delegate for rehandling of store events
	/// </summary>
	public delegate void CertificateStoreEventHandler(object sender, CertificateStoreEventArgs args);
}
