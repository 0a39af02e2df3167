using System;
using System.IO;
using System.Reflection;
using Common;

namespace DORLERIA.Configuration
{
	/// <summary>
	/// Process-wide settings of DORLERIA. The shell sets them from its parameters at start; what is
	/// not set falls back to a default under the user's local application data folder
	/// (QUASADEX/...). The security sub-directories (credentials, certificate cache, trusted roots,
	/// device certificates) lie in the security directory. A directory is created when it is read
	/// and does not exist yet.
	/// </summary>
	public static class DORLERIAConfiguration
	{
		/// <summary>
		/// File names of the user certificate in a user manifest: the chain (PKCS#7) of a certificate
		/// issued by an authority, or the single self-signed certificate.
		/// </summary>
		public const string ManifestCertificateFileName = "certificate.cer";
		public const string ManifestCertificateChainFileName = "certificate.p7b";

		public const string DeviceCertificateNameDefault = "dorleria-device";
		public const string DeviceCertificateKeyStoreName = "dorleria-device";

		/// <summary>
		/// The log collector that "--log" forwards to.
		/// </summary>
		public const string DefaultLogDestinationURL = "https://log-collector.example:42102/";

		private static string _settingsdirectory;
		private static string _securitydirectory;
		private static string _containerlocation;

		/// <summary>
		/// Application manifests and advertisement files ("settings:" URIs) are read from here.
		/// </summary>
		public static string SettingsDirectory
		{
			get => ValidateDirectory(_settingsdirectory ?? GetDefaultDirectory("Settings"));
			set => _settingsdirectory = value;
		}

		public static string SecurityDirectory
		{
			get => ValidateDirectory(_securitydirectory ?? GetDefaultDirectory("Security"));
			set => _securitydirectory = value;
		}

		/// <summary>
		/// The PFX files of the users.
		/// </summary>
		public static string CredentialDirectory => ValidateDirectory(Path.Combine(SecurityDirectory, "PFX"));
		public static string CertificateCacheDirectory => ValidateDirectory(Path.Combine(SecurityDirectory, "Certificates"));
		public static string TrustedRootsDirectory => ValidateDirectory(Path.Combine(SecurityDirectory, "Roots"));
		public static string DeviceCertificateDirectory => ValidateDirectory(Path.Combine(SecurityDirectory, "Device"));

		/// <summary>
		/// The directory of the collection container files. Once it was read, the value stays in
		/// use (WasContainerDirectoryEvaluated), so a later change would leave the containers of the
		/// collections already mounted behind.
		/// </summary>
		public static string ContainerLocation
		{
			get
			{
				WasContainerDirectoryEvaluated = true;
				return ValidateDirectory(_containerlocation ?? GetDefaultDirectory("Containers"));
			}
			set => _containerlocation = value;
		}

		public static bool WasContainerDirectoryEvaluated { get; private set; }

		/// <summary>
		/// The root of "project:" collections; null when there is no project.
		/// </summary>
		public static string ProjectDirectory { get; set; }

		/// <summary>
		/// The assembly of the built-in resources ("resource:" collections); null means the entry
		/// assembly.
		/// </summary>
		public static Assembly DefaultResourceAssembly { get; set; }

		/// <summary>
		/// The sources the repository advertisements are collected from; none by default.
		/// </summary>
		public static string[] AdvertisementLocations { get; set; } = [];

		public static bool DisableNotificationsGlobally { get; set; }

		/// <summary>
		/// Returns every setting to its default, so that a new shell in the same process does not
		/// take over what an earlier one set.
		/// </summary>
		public static void Reset()
		{
			_settingsdirectory = null;
			_securitydirectory = null;
			_containerlocation = null;
			WasContainerDirectoryEvaluated = false;
			ProjectDirectory = null;
			DefaultResourceAssembly = null;
			AdvertisementLocations = [];
			DisableNotificationsGlobally = false;
		}

		/// <summary>
		/// The container file of a collection in the container directory.
		/// </summary>
		public static string GetDefaultContainerFile(string colluri, string username)
		{
			return Path.Combine(ContainerLocation, GetCollectionContainerFileName(colluri, username));
		}

		/// <summary>
		/// Each user has a container of their own for each collection: the name is taken from the
		/// digest of both, so mounting the same collection again finds the same file.
		/// </summary>
		public static string GetCollectionContainerFileName(string colluri, string username)
		{
			return (username + "|" + colluri).ToSHA256().To20String() + ".vdb";
		}

		private static string GetDefaultDirectory(string name)
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUASADEX", name);
		}

		private static string ValidateDirectory(string path)
		{
			Directory.CreateDirectory(path);
			return path;
		}
	}
}
