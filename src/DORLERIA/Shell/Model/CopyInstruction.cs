/*
 * Implements the copy and move shell commands between the shell's projector and local directories.
 * Parse splits tokens into sources and one destination. Execute builds one change set, reading
 * each source through IncludeSource and renaming or re-rooting it for the destination, then writes
 * that set to the destination projector in one call. For move, the source deletion either rides in
 * the same change set, when source and destination share a projector, or is queued in
 * pendingDeletes and written only after the main write succeeds.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.FileSystems;
using DORLERIA.Interfaces;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace DORLERIA.Shell.Model
{
	[CommandName("copy","move")] public class CopyInstruction : InstructionModel
	{
		public List<PathSpecModel> Sources { get; } = new List<PathSpecModel>();
		public PathSpecModel Destination { get; set; }
		public bool DeleteAfter { get; set; }
		public bool Overwrite { get; set; }
		/// <summary>
		/// Deletions for sources on a projector other than the destination; each pair is written as
		/// its own change set after the copy write.
		/// </summary>
		private readonly List<KeyValuePair<IFileSystemProjector, Change>> pendingDeletes =
			new List<KeyValuePair<IFileSystemProjector, Change>>();

		public static CopyInstruction Parse(IEnumerable<string> tokens, string command)
		{
			int stage = 1;
			var copy = new CopyInstruction();
			PathSpecModel source = null;
			PathSpecModel destination = null;
			var isLocal = false;
			{
				copy.DeleteAfter = "move" == command;
				foreach (var token in tokens)
				{
					if (1 == stage)
					{
						// source and local switches
						if (token.StartsWith("-"))
						{
							switch (token)
							{
								case "-d":
								case "--destination":
									stage = 2;
									break;
								// -l marks only the next path token as local; isLocal resets once
								// that path is built.
								case "-l": isLocal = true; break;
								case "-ld":
									isLocal = true;
									stage = 2;
									break;
								case "-ox":
								case "--overwrite-existing":
									copy.Overwrite = true; break;
								case "-v":
								case "--verbose":
									copy.Verbose = true; break;
								default: throw new ArgumentException($"E4520-09: option {token.Quote()} was not supported.");
							}

							continue;
						}

						// A source is held back until the next path arrives, so the last plain
						// path can still become the destination. For "copy a b", a goes to
						// Sources, while b stays in source and becomes the destination below.
						if (source != null)
							copy.Sources.Add(source);
						source = new PathSpecModel(token, isLocal);
						isLocal = false;
						continue;
					}

					if (2 == stage)
					{
						if (destination != null)
							throw new ArgumentException("E4520-16: destination was already set.");
						destination = new PathSpecModel(token, isLocal);
						isLocal = false;
						stage = 1;
						continue;
					}
				}

				// With no -d the last plain path is the destination, so "copy a" alone leaves
				// Sources empty and throws.
				if (destination == null)
					destination = source;
				else if (source != null) copy.Sources.Add(source);

				if (!copy.Sources.Any())
					throw new ArgumentException("E5255-09: no sources specified.");

				if (destination == null)
					throw new ArgumentException("E5255-09: destination required.");

				copy.Destination = destination;
			}
			return copy;
		}
		public override void Execute(IInstructionContext ic)
		{
			Required(Destination != null, "E4520-23: destination required.");
			var rset = ChangeSetFactory.CreateChangeSet();
			pendingDeletes.Clear();

			var dfs = GetDestinationProjector(ic);
			foreach (var source in Sources)
			{
				IncludeSource(ic, rset, source, dfs);
			}

			Trace(Verbose, "R5158-15: applicable change-set:", rset.ToDebugString());
			try
			{
				// All sources go in one write; if it throws, the queued deletions are not written.
				rset = dfs.IO.Write(rset);
			}
			catch (Exception e)
			{
				Trace(true, LogSeverity.warning,
					$"M4520-17: copy instruction failed:", e, rset.ToDebugString());
				throw e.PreserveStackTrace();
			}
			foreach (var pending in pendingDeletes)
				pending.Key.IO.Write(ChangeSetFactory.CreateChangeSet().WithElement(pending.Value));
		}

		private IFileSystemProjector GetDestinationProjector(IInstructionContext ic)
		{
			IFileSystemProjector dfs;
			if(Destination.IsLocal)
			{
				if(!Directory.Exists(Destination.PathString))
					throw new DirectoryNotFoundException("E5056-18: local directory not found.");
				dfs = new LocalFileSystemProjector(Destination.PathString);
			}
			else
				dfs = ic.GetProjector();
			return dfs;
		}

		private Template GetDestinationDisposition(
			IFileSystemProjector dfs, PathSpecModel destination)
		{
			// A local projector is rooted at the destination folder, so local paths are looked up
			// relative to it.
			var segments = destination.IsLocal ? destination.Segments.Skip(Destination.Segments.Length) : destination.Segments;
			// A missing path yields invalid and the root counts as a directory, so callers only
			// tell directory, file or other apart.
			var template = dfs.IO.GetStats(segments)?.Kind ?? Template.invalid;
			template = template == Template.root ? Template.directory : template;
			return template;
		}

		private void IncludeSource(IInstructionContext ic, ChangeSet dcset,
			PathSpecModel source, IFileSystemProjector dfs)
		{
			Required(source != null, "E4520-22: source required.");
			var sProj = ic.GetProjector(source.IsLocal);
			var s = source.PathString;
			ChangeSet scset;
			var destination = Destination;
			Template kind;
			// Files are read with IncludeSelf so the file itself is the element; containers are
			// read for their contents. Anything else, or a missing path, throws.
			var scontent = sProj.Stats(s);
			if (scontent != null)
			{
				kind = scontent.Kind;
				if (scontent.Kind == Template.file)
				{
					PathSpecModel.GetContainer(source);
					scset = sProj.IO.Read(new ReadOptions(s) {IncludeSelf = true});
				}
				else // copying container
				if (scontent.Kind.IsContainer())
				{
					scset = sProj.IO.Read(new ReadOptions(s));
				}
				else
					throw new FileNotFoundException($"E4520-21: " +
						$"object {s.Quote()} can not be copied.");
			}
			else
				throw new FileNotFoundException($"E4274-02: file {s.Quote()} was not found.");

			// Every element of this source gets the same fresh incarnation time.
			var utc = UniqueTimeSource.GetUniqueTime();
			foreach (var e in scset.Elements)
			{
				e.WithIncarnation(utc);
			}

			// For a file source the change set holds a single element, taken here so it can be
			// placed or renamed.
			var file = kind == DORLERIA.Changes.Template.file ? scset.Elements.TheOneAndOnly() : null;

			var resultDestination = destination;
			var resultDisposition = GetDestinationDisposition(dfs, resultDestination);
			var resultFinalPath = resultDestination;
			Trace(Verbose, $"M5120-11: destination {resultDestination.PathString.Quote()} " +
				$"disposition " +
				$"{resultDisposition} {file?.Name}");
			if (file != null)
			{
				// Into an existing directory the file keeps its name: copying x.txt to d gives
				// d/x.txt, and that final path is checked again.
				if (resultDisposition == Template.directory)
				{
					resultFinalPath = PathSpecModel.Combine(resultDestination, file.Name);
					resultDisposition = GetDestinationDisposition(dfs, resultFinalPath); 
				}
				else
				{
					Trace(Verbose, $"M5120-13: source {DORLERIA.Changes.Template.file} -> " +
						$"{resultDisposition} ==> adjust.");
					// Otherwise the last destination segment is the new file name and its parent
					// is the target container: copying x.txt to d/y.txt writes an element named
					// y.txt under d.
					var toName = resultDestination.Segments.Last();
					resultDestination = PathSpecModel.GetContainer(resultDestination);
					var ext = file.WithName(toName);
					scset.RemoveElement(file);
					scset.AddElement(ext);
					resultFinalPath = PathSpecModel.Combine(resultDestination, ext.Name);
					resultDisposition = GetDestinationDisposition(dfs, resultFinalPath);
				}
			}

			// Without overwrite, only an existing file at the final path stops the copy; a
			// directory or a missing target passes.
			if(!Overwrite)
			switch (resultDisposition)
			{
				case Template.directory:
					break;
				case DORLERIA.Changes.Template.file:
					throw new ApplicationException($"E5120-12: destination " +
						$"{resultFinalPath.PathString.Quote()} exists.");
			}

			// A local projector is already rooted at the destination folder, so only remote paths
			// are prefixed with the destination segments.
			if (!resultDestination.IsLocal)
				scset = scset.PrependPath(resultDestination.Segments);

			if (DeleteAfter)
			{
				Change strip = null;
				strip = ChangeSetFactory.Delete(source.Segments);

				if (dfs == sProj)
				{
					// if combining in a single change-set: do it during write, but not here ... 
					scset = scset.WithElement(strip);
					strip = null;
				}
				if (strip != null)
					pendingDeletes.Add(new KeyValuePair<IFileSystemProjector, Change>(sProj, strip));
			}

			Trace(Verbose,
				$"M4520-17: copy {(sProj.URI + "/" + s).Quote()} -> {(dfs.URI + "/" + resultFinalPath.PathString).Quote()} ...",
				scset.ToDebugString());
			dcset.WithElements(scset.Elements);
		}
	}
}
