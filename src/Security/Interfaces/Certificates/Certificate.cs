/*
 * Certificate contracts built from small capability interfaces (chain keys, key access,
 * validation, name and root trust) that IECICertificate combines with ICertificateOne;
 * IECICertificateTemplate adds the operations that issue, receive and accept a certificate.
 * CertificateDisposition members have no explicit numbers, so initial is 0 and is the default
 * value.
 */
using System;
using System.Collections.Generic;
using SQL2DB;
using Security.ECIC;
using Security.ECIC.Elements;
using Security.Interfaces;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Authorities;

using F=Security.Interfaces.ECICertificateClass;	
using QC=Security.ECIC.Elements;

namespace Security.Interfaces.Certificates
{	
	public enum CertificateDisposition	
	{
		initial,
		invalid,		// The certificate was deemed to be invalid.
		accept,		// the certificate has not been accepted by the authorized system.
		ready,		// the certificate has been accepted by the authorized system.
		unspecified,
	};

	public interface ICertificateChain
	{
		int ChainLength { get; }
		Key[] GetChainKeys();
	}

	public interface ICertificateCollection : IServiceProvider
	{
		ICertificate[] GetCertificates();
		void RegisterCertificate(ICertificate certificate, object source);
		void InvalidateCertificates();
		void DeleteCertificate(ICertificate certificate);
	}

	public interface ICertificateKey
	{
		Key GetKey();
	}

	public interface ICertificateNameTrustProvider
	{
		/// <summary>
		/// Name trust is decided from the certificate together with a key chain supplied by the
		/// caller, not from the certificate alone.
		/// </summary>
		bool IsTrustedName(ICertificate certificate, Key[] keychain);
	}

	public interface ICertificateOne : ICertificate, IServiceProvider
	{
		CertificateDisposition Disposition { get; }
		byte[] GetEncodedCertificate();
		object GetBody();
	}

	public interface ICertificateRootTrustProvider
	{
		/// <summary>
		/// Root keys and self-signed keys are checked by separate methods, so a provider can accept
		/// a key in one role and refuse it in the other.
		/// </summary>
		bool IsValidRootKey(Key key);
		bool IsValidSelfSignedKey(Key key);
	}

	public interface ICertificateValidation
	{
		event ValidationEventHandler Validation;
		Key[] Validate(IServiceProvider principal);
	}

	public interface IECICertificate : ICertificateOne, ICertificate, IServiceProvider, ICertificateKey, ICertificateValidation, ICertificateChain
	{
		IEnumerable<ImplicitCertificate> Chain { get; }
	}

	/// <summary>
	/// AddChainEntry takes the same ImplicitCertificate type that Chain enumerates; Issue hands its
	/// byte result back through s, and ReceiveCertificate takes an s with a cckey and returns a
	/// Key.
	/// </summary>
	public interface IECICertificateTemplate : IECICertificate, ICertificateOne, ICertificate, IServiceProvider, ICertificateKey, ICertificateValidation, ICertificateChain
	{
		ICertificate Accept(IServiceProvider principal, Key privatekey);
		void AddChainEntry(ImplicitCertificate entry);
		void Issue(IServiceProvider principal, string sn, Key cckey, IEnumerable<Constraint> cns, Key cakey, out byte[] s);
		Key ReceiveCertificate(IServiceProvider sp, Key cckey, byte[] s);
	}
}
