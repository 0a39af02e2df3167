/*
 * Implements the delete shell command for one non-local path, which may name a whole collection, a
 * cached search result, or an item inside a writable collection. ExecuteAsync first recalls
 * existing publications of a published manifest. It then unmounts the collection, discards the
 * cached result, or deletes the item through the projector, in that order of precedence.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Common;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.FileSystems;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using SQL2DB.BlockDevices;
using DORLERIA.Interfaces;

namespace DORLERIA.Shell.Model
{
	[CommandName("delete", "rm", "del")] public class DeleteInstruction : InstructionModelAsync
	{
		public PathSpecModel Path { get; set; }
		/// <summary>
		/// Set true by the constructor and never changed by Parse; when false, existing
		/// publications make the delete fail instead of being recalled.
		/// </summary>
		public bool RecallIf { get; set; }

		public DeleteInstruction() { RecallIf = true; }

		public static DeleteInstruction Parse(IEnumerable<string> tokens)
		{
			int stage = 1;
			var delete = new DeleteInstruction();
			{
				foreach (var token in tokens)
				{
					// path.
					if (1 == stage)
					{
						if (token.StartsWith("-"))
							throw new ArgumentException($"E4520-09: option {token.Quote()} was not supported.");

						if(delete.Path != null)
							throw new ArgumentException($"E5108-03: multiple path not allowed.");

						delete.Path = new PathSpecModel(token, false);
						continue;
					}
				}
			}
			return delete;
		}
		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			bool wasrecalled = false;
			Check(Path != null, "E5108-04: path required.");
			Check(!Path.IsLocal, "E5108-07: local delete not supported.");
			var actor = ic.GetSecurity();
			var collections = ic.Collections;
			var manifestEntry = await collections.ManifestCache.GetEntry(Path.Segments);
			var manifest = manifestEntry.Manifest;
			var issearchresult = (manifestEntry.Source is PublicationCacheManifestSource);
			var ispublished = manifest.IsPublished();
			var centry = collections.OpenCollection(Path.Segments, true);
			// These are the segments past the collection's presentation path: path a/b/c in a
			// collection presented at a gives b/c. An empty remainder means the path names the
			// collection itself.
			var cpath = Path.Segments.Skip(centry.PresentationPath.Length).ToArray();
			var iscollection = cpath.Length == 0;
			// A collection can be unmounted, and a search result discarded, even when the
			// collection is read-only.
			Check(iscollection || issearchresult || centry.IsWritable, "E5108-20: collection is read-only.");
			if (ispublished)
			{
				var result = await DORLERIAPublisher.Query(manifest, actor);
				Trace(true, $"M5108-09: DELETE found existing publications:", result.ToDebugString());
				if (result.Results != null && result.Results.Any())
				{
					if (!RecallIf) throw new InvalidOperationException($"E5108-10: publications exist.");
					result = await DORLERIAPublisher.Recall(result.Results, actor);
					wasrecalled = true;
				}
			}

			if (iscollection)
			{
				await collections.UnMount(centry);
				ic.Print($"E5108-21: collection {centry.CollectionURI.Quote()} unmounted.");
				return;
			}

			if (issearchresult)
			{
				PublicationCache.Discard(Path.Segments);
			}
			else
			{
				Check(centry.IsWritable, "E5108-20: collection is read-only.");
				// A published item passes this point only after a recall; otherwise the delete is
				// refused.
				if (!wasrecalled && manifest.IsPublished())
					throw new InvalidOperationException(
						$"E5108-05: publication manifest {manifest.Template.ToString().Quote()} exists.");

				Trace(Verbose, $"M5108-06: deleting {Path.FileName.Quote()} ...");
				var proj = ic.GetProjector(Path.IsLocal);
				proj.Delete(Path.PathString);
			}
		}
	}
}
