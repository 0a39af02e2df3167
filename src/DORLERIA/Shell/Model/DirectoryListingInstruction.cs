/*
 * Implements the ls shell command, which prints the contents of one or more directories from the
 * shell's projector or the local file system. Parse collects paths and format switches. Execute
 * stats each path, reads it as a change set, depth-capped unless -r is given, and prints it as
 * XML, a raw change set or the default listing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using DORLERIA.Changes;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;

namespace DORLERIA.Shell.Model
{
	[CommandName("directory-listing", "ls", "dir")]
	public class DirectoryListingInstruction : InstructionModel
	{
		public List<PathSpecModel> PathList { get; }

		public bool Recurse { get; set; }
		public bool UseChangeSetFormat { get; set; }
		public bool UseXmlFormat { get; set; }

		public DirectoryListingInstruction() { PathList = new List<PathSpecModel>(); }
		public DirectoryListingInstruction WithPath(string path)
		{
			PathList.Add(new PathSpecModel(path, false));
			return this;
		}
		public DirectoryListingInstruction WithRecurse(bool recurse)
		{
			Recurse = recurse;
			return this;
		}
		public static DirectoryListingInstruction Parse(IEnumerable<string> tokens)
		{
			int stage = 1;
			var listDirectory = new DirectoryListingInstruction();
			{
				foreach (var token in tokens)
				{
					// path.
					if (1 == stage)
					{
						if (token.StartsWith("-"))
						{
							switch (token)
							{
								// -l makes the next token a local path; all other plain tokens are
								// non-local.
								case "-l":
									stage = 2; continue;
								case "-r": listDirectory.Recurse = true; continue;
								case "-x": listDirectory.UseXmlFormat = true; continue;
								case "-c": listDirectory.UseChangeSetFormat = true; continue;
								default:
									throw new ArgumentException(
										$"E4520-07: listing option {token.Quote()} was not supported.");
							}
						}

						listDirectory.PathList.Add(new PathSpecModel(token, false));
						continue;
					}

					// only local supported.
					if (2 == stage)
					{
						listDirectory.PathList.Add(new PathSpecModel(token, true));
						stage = 1;
					}
				}
			}
			return listDirectory;
		}

		public override void Execute(IInstructionContext ic)
		{
			if (!PathList.Any())
			{
				// With no paths, one default path is added, and it stays in PathList for later
				// calls.
				PathList.Add(new PathSpecModel());
			}

			foreach (var path in PathList)
			{
				var pathString = path.PathString ?? "";
				var rootedPath = PathBuilder.Parse(pathString).ToRootedPath();
				var proj = ic.GetProjector(path.IsLocal);
				ic.Print($"-- listing of {rootedPath.Quote()}:");

				var entry = proj.Stats(pathString);
				if (entry != null)
				{
					if (entry.Kind.IsContainer())
					{
						var options = new ReadOptions();
						options.Path = PathBuilder.Parse(pathString).ToArray();
						// Without -r the read is capped at depth 0; with -r no limit is set.
						if (!Recurse) options.MaximumDepth = 0;
						var changes = proj.IO.Read(options);

						// XML wins over -c when both are set.
						if (UseXmlFormat) ic.Print(changes.ToXml());
						else if (UseChangeSetFormat) ic.Print(changes.ToDebugString());
						else ic.PrintChangeSet(changes);
					}
					else
						throw new System.IO.DirectoryNotFoundException("E4273-22: given path was not a directory.");
				}
				else
				{
					// The first missing or non-directory path throws, after earlier paths have
					// already been printed.
					throw new System.IO.DirectoryNotFoundException(
						$"E4273-23: directory {pathString.Quote()} was not found.");
				}
			}
		}
	}
}
