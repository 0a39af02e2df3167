/*
 * Implements the write shell command, which writes one line of text to a file through the shell's
 * non-local projector, replacing the file unless -a selects append.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using System;
using System.Collections.Generic;
using System.IO;

namespace DORLERIA.Shell.Model
{
	[CommandName("file-write", "write")] internal class FileWriteInstruction : InstructionModel
	{
		public string Content { get; set; }
		public PathSpecModel FileName { get; set; }
		public FileMode Mode { get; set; }

		public FileWriteInstruction() { Mode = FileMode.Create; }

		public static FileWriteInstruction Parse(IEnumerable<string> tokens)
		{
			int stage = 0;
			var write = new FileWriteInstruction();
			var list = new List<string>();
			foreach (var token in tokens)
			{
				switch (stage)
				{
					case 0:
						// Only -a before the file name is a switch; after the name every token is
						// content, so "write -a log.txt hi there" appends "hi there" plus CRLF.
						if (token == "-a") write.Mode = FileMode.Append;
						else
						{
							write.FileName = new PathSpecModel(token, false);
							stage = 1;
						}
						break;
					case 1:
						list.Add(token);
						break;
				}
			}
			write.Content = list.ToSeparatorList(" ") + "\r\n";
			return write;
		}

		public override void Execute(IInstructionContext ic)
		{
			using var stream =
				ic.GetProjector().OpenFile(FileName.PathString, Mode, FileAccess.Write);
			stream.Write(Content.ToUTF8().AsSpan());
		}
	}
}
