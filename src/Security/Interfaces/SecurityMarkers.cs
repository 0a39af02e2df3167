namespace Security.Interfaces
{
	/// <summary>
	/// Marks a handle of key material (a key, a password, an encryption key).
	/// </summary>
	public interface IKeyHandle
	{
	}

	/// <summary>
	/// A protocol protection that is set up with a key before use.
	/// </summary>
	public interface ISecurityProtocolProtectionSetup : ISecurityProtocolProtection, ISecuritySetup
	{
	}

	/// <summary>
	/// A stream protection that is set up with a key before use.
	/// </summary>
	public interface ISecurityStreamProtectionSetup : ISecurityStreamProtection, ISecuritySetup
	{
	}

	/// <summary>
	/// Marks a symmetric key whose cipher text carries no IV and no authentication tag.
	/// </summary>
	public interface ISymmetricKeyWithNoIVATAG
	{
	}

	/// <summary>
	/// A principal that names the protocol factory creating its terminals.
	/// </summary>
	public interface ISecurityProtocolFactory
	{
		IECAProtocolFactory ProtocolFactory { get; }
	}

	/// <summary>
	/// Marks a principal that loads its keys from a key store.
	/// </summary>
	public interface IPrincipalKeyLoad
	{
	}
}
