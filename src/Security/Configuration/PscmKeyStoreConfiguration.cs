/*
 * Describes PSCM-backed key stores. The implementation type and the availability flag are each
 * computed lazily once per process. Because the availability Lazy caches its first answer,
 * IsEnabled must already be true when IsAvailable is first read. ValidateInstallation instantiates
 * the installer type found by name and keeps its status, and Version reports that status's driver
 * version.
 */
using System;

using Common;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.KeyStores;

#nullable enable

namespace Security.Configuration;

public abstract class PscmKeyStoreConfiguration : KeyStoreConfiguration
{
	public static bool IsEnabled { get; set; }

	public static bool IsAvailable => _isavailable.Value;

	public override Type? Implementation => _implementation.Value;

	public override bool IsOperational => IsAvailable;
	public override string Name => "PSCM Key Store";
	public override object? Version => _status?.DriverVersion;

	public static Type GetImplementation()
	{
		// When the adapter type was not resolved this returns null, and only a warning has been
		// logged.
		return _implementation.Value!;
	}

	private static readonly Lazy<Type?> _implementation = new Lazy<Type?>(ValidateImplementation);
	private static readonly Lazy<Boolean> _isavailable = new Lazy<Boolean>(ValidateIsAvailable);

	private static Type? ValidateImplementation()
	{
		var result = PartialTypeResolver.TryResolve("PSCM.Adapter.PscmKeyStore", null, out Type? implementationtype);

		if (!result)
			Log.CreateWarning().WithHeader("E3273-03: PSCM adapter [PSCM.Adapter.PscmKeyStore] unavailable.")
				.Submit();
		
		return implementationtype;
	}

	private static Boolean ValidateIsAvailable()
	{
		bool result;
		// With IsEnabled false the installation is never checked and PSCM counts as unavailable.
		if (IsEnabled)
			result = ValidateInstallation();
		else
			result = false;
		return result;
	}

	private static KeyStoreImplementationStatus? _status;

	public static bool ValidateInstallation()
	{
		bool result = false;
		var b = PartialTypeResolver.TryResolve("PSCM.Installation.PscmInstaller", null, out Type? t);

		if (b && Activator.CreateInstance(t!) is IImplementationInstaller pi)
		{
			result = pi.TryValidateInstallation(out var s);
			// A failed validation clears _status, so Version then reports null.
			_status = result ? s : null;
		}

		return result;
	}
}
