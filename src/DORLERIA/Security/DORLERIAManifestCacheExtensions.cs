/*
 * Adds helpers on manifest entries: reading a named file's bytes through the entry's change set,
 * testing whether the entry's kind is a container, and testing whether its manifest is a user
 * manifest.
 */
using System;
using System.Threading.Tasks;

using DORLERIA.Streams;
using DORLERIA.Changes;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Repositories;

namespace DORLERIA.Security
{
	public static class DORLERIAManifestCacheExtensions
	{
		/// <summary>
		/// Returns null when the entry's own change holds no change for filename; otherwise the
		/// bytes are read through the binding source of the entry's change set.
		/// </summary>
		public static async Task<byte[]> ReadFileContent(this IManifestEntry mentry, string filename)
		{
			byte[] result = null;

			var source = mentry.ChangeSet.GetBindingSource();

			var change = mentry.Self.ExtractChange(filename);

			if (change != null)
			{
				result = await DORLERIAStreamFactory.ReadFileBytesAsync(change, source);
			}

			return result;
		}

		public static bool IsContainer(this IManifestEntry mentry)
		{
			return mentry.Self.Kind.IsContainer();
		}

		/// <summary>
		/// True only when the entry has a manifest whose template is UserManifest; a null manifest
		/// yields false.
		/// </summary>
		public static bool IsContact(this IManifestEntry mentry)
		{
			var result = false;

			var mfest = mentry.Manifest;

			if (mfest != null)
			{
				if (mfest.Template == ManifestKind.UserManifest)
				{
					result = true;
				}
			}

			return result;
		}
	}
}
