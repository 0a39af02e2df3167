/*
 * Performs node setup steps through the function call context: registering a certificate built
 * from a security credential, running a storage installer and returning its storage key, and
 * sending configuration requests that set the repository location and owner. Each step is a
 * separate static method. RepositoryOwnerSet takes the CertificateStatus that CertificateInstall
 * returns, so when both are used the certificate is installed first. A null status, which comes
 * from a missing credential, makes the owner step do nothing.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Common;
using DORLERIA;
using DORLERIA.Content;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Security;
using DORLERIA.Streams;
using Security.Context;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Data;
using DRATAVEL.Converters;
using DRATAVEL.Security;
using static DRATAVEL.Converters.CertificateConverter;
namespace DRATAVEL.Network;
public static class DRATAVELNodeInstaller
{
	// CUBE node configuration
	static bool Verbose => ClassTrace.IsTraceEnabled(typeof(DRATAVELNodeInstaller));
	/// <summary>
	/// Writes a debug log entry only when condition is true, with the class name left-aligned in a
	/// 30-character column of the header.
	/// </summary>
	static void Trace(bool condition, string message, params object[] data)
	{
		if (condition)
		{
			Common.Log.CreateDebug().WithHeader("[{0,-30}] {1}", nameof(DRATAVELNodeInstaller), message).WithData(data).Submit();
		}
	}
	/// <summary>
	/// Returns null without touching the context when no credential is given; otherwise it converts
	/// the credential to CertificateParameters, registers them and returns the resulting status.
	/// </summary>
	public static CertificateStatus? CertificateInstall(IFunctionCallContext fcc, ISecurityContext? credential)
	{
		CertificateParameters cp;
		CertificateStatus? cs = null;
		if (null != credential)
		{
			cp = GetCertificateParameters(credential);
			cs = fcc.DA.CertificateRegister(cp);
		}
		return cs;
	}
	public static byte[] StorageInstall(IFunctionCallContext fcc)
	{
		CUBE4725StorageInstaller csi = new(fcc);
		var task = csi.Install();
		// Blocks until the asynchronous install finishes; an exception thrown by Install surfaces
		// here wrapped in an AggregateException.
		return task.Result.StorageKey;
	}
	public static void RepositoryLocationSet(IFunctionCallContext fcc, string uri)
	{
		ConfigurationRequest cr = new ConfigurationRequest();
		cr.Action = ConfigurationAction.RepositoryLocationSet;
		// The URI travels in Argument2S, and the response of ConfigurationControl is discarded.
		cr.Argument2S = uri;
		_ = fcc.DA.ConfigurationControl(cr);
	}
	public static void RepositoryOwnerSet(IFunctionCallContext fcc, CertificateStatus? certstat)
	{
		// A null status leaves the owner unchanged and sends no request.
		if (null != certstat)
		{
			ConfigurationRequest cr = new ConfigurationRequest();
			cr.Action = ConfigurationAction.RepositoryOwnerSet;
			cr.Argument1 = certstat.CertificateID;
			_ = fcc.DA.ConfigurationControl(cr);
		}

	}
}
