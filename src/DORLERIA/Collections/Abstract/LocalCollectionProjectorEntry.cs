/*
 * Marks collection projector entries as local and stores the given local path, passing the URI's
 * string form to the base.
 */
using System;

namespace DORLERIA.Collections.Abstract
{
	internal
	abstract
	class LocalCollectionProjectorEntry
		: CollectionProjectorEntry
	{
		public	override	bool				IsLocal
											=> true;
		protected		 	string				LocalPath		{ get; }

		protected	LocalCollectionProjectorEntry(ICollectionPresenter parent, Uri uri, string localpath)
			: base(parent, uri.ToString())
		{
			LocalPath		= localpath;
		}
	}
}
