using System;
using Security.ECIC;
using Security.ECIC.Elements;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Certificates;
using Security.Interfaces.Passwords;
using Security.Interfaces.Authorities;
using Security.Interfaces.Catalogs;

using F=Security.Interfaces.ECICertificateClass;
using Size=System.Int32;
using QC=Security.ECIC.Elements;

namespace Security.Interfaces.KeyStores
{
	/// <summary>
	/// This service is exposed by the local keystore providers, and is
	/// used to identify keys and query certain properties of their operation.
	/// </summary>
	public interface IKeyStoreInfo : IKeyStoreService
	{
		/// <summary>
		/// Covers only keys held in this store.
		/// </summary>
		KeyInfo[]	GetKeyInfos();
		KeyInfo		GetKeyInfo(Key key);
		/// <summary>
		/// This method selects a key with a given attribute.
		/// Note this only returns keys which are stored in this
		/// particular store, not remote keys beyond this store.
		/// This is important if the store has been unlocked, as
		/// remote keys are negotiated instances which peers can
		/// export to other stores.
		/// 
		/// Remote: It is an implementation artifact that the
		/// call goes through to the cloud keystore. This is
		/// an optimization of remote, not required.
		/// </summary>
		/// <returns>The key with attribute.</returns>
		Key[] GetKeysWithAttribute(KeyAttribute attr);
	};	
}
