/*
 * Holds the state of one DAV resource as settable properties: kind flags, timestamps, names,
 * paths, content type, size, change stats and manifest entry. Only three members compute a value.
 * Existence comes from the kind flags, and the collection URI and file-system projector are both
 * read through the assigned collection entry.
 */
using DORLERIA.Collections;
using DORLERIA.DynamicData;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using Communication.Interfaces;

namespace DORLERIA.Web.DAV
{
	public class AONDAVObject : IDAVObject, IAONDAVObject
	{
		public bool IsCollection { get; set; }
		public bool IsRoot { get; set; }
		public bool IsFile { get; set; }

		/// <summary>
		/// True if any of the three kind flags is set, so an object with none set counts as
		/// missing.
		/// </summary>
		public bool IsExisting {
			get { return IsCollection || IsRoot || IsFile; }
		}

		public bool IsReadOnly { get; set; }
		public bool IsSearchResult { get; set; }

		public System.DateTime CreationTime { get; set; }
		public System.DateTime ChangeTime { get; set; }

		public ICollectionManagerEntry Collection {
			get; set;
		}

		/// <summary>
		/// Null while no collection is assigned, because the null-conditional skips the lookup.
		/// </summary>
		public string CollectionURI {
			get {
				return Collection?.CollectionURI;
			}
		}

		public string Author { get; set; }
		public string Name { get; set; }
		public string ETag { get; set; }
		public string[] Path { get; set; }
		public IFileSystemProjector Projector {
			get {
				return Collection?.FS;
			}
		}

		public string[] RelativePath { get; set; }
		public string ContentType { get; set; }
		public long? FileSize { get; set; }

		public Changes.Change Stats { get; set; }

		public IManifestEntry PublicationManifest { get; set; }
	}
}
