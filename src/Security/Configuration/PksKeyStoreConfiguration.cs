/*
 * Detects once per process whether the PKS key-store type can be resolved and instantiated.
 * IsAvailable and GetImplementation both run detection under _glock. The outcome, either the type
 * or the caught exception, is cached in static fields, so later calls only read it.
 * GetImplementation turns a cached failure into a KeyStoreUnavailableException that wraps the
 * original exception.
 */
using System;
using System.Reflection;

using Common;
using Security.Exceptions;
using Security.Interfaces.KeyStores;

namespace Security.Configuration;

public abstract class PksKeyStoreConfiguration : KeyStoreConfiguration
{
	public const string ImplementationTypeName = "Security.KeyStores.PKS.PksStore";

	public override Type? Implementation => GetImplementation();

	public static Boolean IsAvailable
	{
		get { lock (_glock) { TryGetImplementation(); return null == _error; } }
	}

	public static Type GetImplementation()
	{
		lock (_glock)
		{
			TryGetImplementation();
			if (_error != null)
				throw new KeyStoreUnavailableException("PKS key store implementation not found.", _error);
			return _impltype;
		}
	}

	private static readonly object _glock = new object();
	private static bool _detectdone;
	private static Type _impltype;
	private static Exception _error;

	private static void TryGetImplementation()
	{
		// _detectdone is set after success or failure alike, so a failed detection is remembered
		// and never retried.
		if (!_detectdone)
		{ 
			try
			{
				if (Environment.OSVersion.Platform == PlatformID.Unix)
					throw new NotSupportedException("E2279-03: PKS key-store not supported on linux.");

				// The partial type resolver is tried first; loading the assembly by name is only
				// the fallback.
				Type? implementationtype = PartialTypeResolver.Resolve(ImplementationTypeName);
				
				if (null == implementationtype)
				{
					Assembly a = Assembly.Load("pks");
					implementationtype = a.GetType(ImplementationTypeName);

					if (null == implementationtype)
						throw new KeyStoreConfigurationException("W2154-03: PKS store type " + ImplementationTypeName.SQLIDQuote() + " was not found.");
				}

				// Creating an instance proves the type can be constructed; the instance itself is
				// only logged.
				object tester = Activator.CreateInstance(implementationtype);

				Log.Forward("M2154-04: {0}", "PKS implementation [" + tester + "] available.");
				_impltype = implementationtype;
			}
			catch (Exception x)
			{
				Log.Forward("W2154-02: PKS key-store library is not available:\n{0}", x.ToSummaryString());
				_error = x;
			}

			_detectdone = true;
		}
	}
}
