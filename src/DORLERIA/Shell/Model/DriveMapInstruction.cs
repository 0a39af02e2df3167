/*
 * Implements the map shell command: Parse fills DriveMappingParameters from tokens, and
 * ExecuteAsync completes the workspace key, creates the mapping, keeps it in Result and starts it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Common;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Data;

namespace DORLERIA.Shell.Model
{
	[CommandName("drive-map", "map")]
	public class DriveMapInstruction : InstructionModelAsync
	{
		public DriveMappingParameters Parameters { get; }

		public IAONDriveMapping Result { get; private set; }
		public static DriveMapInstruction Parse(IEnumerable<string> tokens)
		{
			int stage = 0;
			var mapDrive = new DriveMapInstruction();
			foreach (var token in tokens)
			{
				switch (stage)
				{
					case 0:
						// A plain token sets the collection path, with the last one winning; -d
						// and -p make the next token the mount point or the provider.
						if (token.StartsWith("-"))
						{
							switch (token)
							{
								case "-d": stage = 1; continue;
								case "-p": stage = 2; continue;
								default:
									throw new ArgumentException(
										$"E5264-06: command option {token.Quote()} was not supported.");
							}
						}
						else
						{
							mapDrive.Parameters.CollectionPath = token;
						}

						break;
					case 1: mapDrive.Parameters.MountPoint = token; stage = 0; break;
					case 2: mapDrive.Parameters.Provider = token; stage = 0; break;
				}
			}
			return mapDrive;
		}

		public DriveMapInstruction() { Parameters = new DriveMappingParameters(); }
		public override async Task ExecuteAsync(IInstructionContext ic)
		{
			// A workspace key that is already set is kept; otherwise the workspace behind the
			// collections supplies it.
			if (ic.Collections is IWorkspace ws && Parameters.WorkspaceKey == null)
			{
				Parameters.WorkspaceKey = ws.WorkspaceKey;
			}

			Result = DORLERIADriveMapper.CreateMapping(Parameters);
			await Result.Start();
		}
	}
}
