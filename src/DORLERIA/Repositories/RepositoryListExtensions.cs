/*
 * Turns lists of repository URI strings into binding sources: each string is looked up through
 * RepositoryManager.Lookup and collected in a RepositoryLocatorList.
 */
using DORLERIA.Streams;
using Common;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using DORLERIA.Changes;
using DORLERIA.Manifest;

namespace DORLERIA.Repositories {
    //								*	*	*

    public static class RepositoryListExtensions {
	
        /// <summary>
        /// A null BindingSource is treated as empty.
        /// </summary>
        public static IRepositoryBindingSource GetBindingSource(this IChangeContainer	container)
            => new RepositoryLocatorList((container.BindingSource ?? []).Select(RepositoryManager.Lookup));
        public static IRepositoryBindingSource GetBindingSource(IEnumerable<string>		urilist)
            => new RepositoryLocatorList((urilist ?? []).Select(RepositoryManager.Lookup));

        /// <summary>
        /// The parent source's content repositories come first, followed by the manifest's own
        /// repositories as one nested source; either part may be absent.
        /// </summary>
        public static IRepositoryBindingSource GetContentRepositories(this IManifestEntry mentry){
			RepositoryLocatorList	result		= new(true);

			IRepositoryBindingSource? parent	= mentry.Source?.GetContentRepositories(mentry.Path);
			if (parent is not null)
				result.AddRange(parent.GetRepositories());

			var manifest						= mentry.Manifest;
            if (manifest is not null)
			    result.Add(GetBindingSource(manifest.Repositories));

			return result;
		}
    }
}
