/*
 * Two key enums: KeyAttribute tags a key's role, which IKeyStoreInfo.GetKeysWithAttribute searches
 * and IKeyStoreAttributes gets or sets; KeyExportPermission separates an undetermined state, the
 * default 0, from explicit allow or deny.
 */
using System;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Interfaces.Certificates;
using Security.Interfaces.Catalogs;
using Security.Interfaces.Passwords;
using Security.Interfaces.Principals;

namespace Security.Interfaces.KeyStores
{
	using Interfaces;
	using Interfaces.Algorithms;
	using Interfaces.Certificates;
	using Interfaces.Passwords;
	using Interfaces.Principals;
	using Size=System.Int32;

	public enum KeyAttribute
    {
		Undefined,
		Certificate,
		PasswordData,
		SharedSecret,
		ConsortiumShared,
	};

	public enum KeyExportPermission
	{
		Undetermined,
		Allowed,
		NotAllowed,
	};
}
