/*
 * Implements the mkdir shell command: Parse accepts exactly one non-local path and no options, and
 * Execute creates that directory through the context's projector.
 */
using System;
using System.Collections.Generic;
using Common;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

namespace DORLERIA.Shell.Model
{
	[CommandName("directory-create", "mkdir")]
	public class DirectoryCreateInstruction : InstructionModel
	{
		public PathSpecModel Path { get; set; }


		public static DirectoryCreateInstruction Parse(IEnumerable<string> tokens)
		{
			int stage = 1;
			var createDirectory = new DirectoryCreateInstruction();
			{
				foreach (var token in tokens)
				{
					// path.
					if (1 == stage)
					{
						if (token.StartsWith("-"))
							throw new ArgumentException($"E4520-09: option {token.Quote()} was not supported.");

						// A second path throws here; a missing path is only caught in Execute.
						if (createDirectory.Path == null)
							createDirectory.Path = new PathSpecModel(token, false);
						else throw new ArgumentException("E4520-10: path was already specified.");
					}
				}
			}
			return createDirectory;
		}

		public override void Execute(IInstructionContext ic)
		{
			if (Path == null)
				throw new ArgumentException("E5143-10: missing path argument.");
			// Path.IsLocal is always false when parsed, so this uses the non-local projector.
			ic.GetProjector(Path.IsLocal).CreateDirectory(Path.PathString);
		}
	}
}
