/*
 * Implements a shell command that ignores its arguments and prints each container known to the
 * block device manager, with its key, protection flag and physical path, as a debug-formatted
 * table.
 */
using System.Collections.Generic;
using System.Linq;
using Common;
using SQL2DB.BlockDevices;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

namespace DORLERIA.Shell.Model
{
	[CommandName("device-listing", "devices", "ld")]
	internal class DeviceListingInstruction : InstructionModel
	{
		public static DeviceListingInstruction Parse(IEnumerable<string> tokens)
		{
			return new DeviceListingInstruction();
		}

		public override void Execute(IInstructionContext ic)
		{
			var deviceManager = BlockDeviceManager.Instance;
			var output = deviceManager.Containers.Select(
				c => new {c.ContainerKey, c.IsProtected, c.PhysicalPath}).ToDebugString();
			ic.Print(output);
		}
	}
}
