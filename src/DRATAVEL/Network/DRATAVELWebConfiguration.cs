/*
 * Holds the input settings for a web-configured node as plain public fields, together with the
 * accepted version range, from 2.0.0 up to 2.0.9999.
 */
using System;
using DORLERIA;
using Common;
using Security.Context;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Security;
namespace DRATAVEL.Network;
public class DRATAVELWebConfiguration
{
	public static readonly Version MinimumVersionRequired = new(2,0,0);
	public static readonly Version MaximumVersionSupported = new(2, 0, 9999);
	//inputs
	public string? ConnectionString;
	public string? LocalCacheDirectory;
	public string? LocalWebApplicationDirectory;
	public ISecurityContext? Certificate;
	public string? RepositoryLocation;
	public string? ActiveBackupMediaURL;
}
