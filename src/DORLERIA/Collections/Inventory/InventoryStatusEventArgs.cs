/*
 * Carries an InventoryStatus code as the payload of an event.
 */
using System;

namespace DORLERIA.Collections.Inventory
{
	public class InventoryStatusEventArgs : EventArgs
	{
		public InventoryStatus Code { get; }

		public InventoryStatusEventArgs (InventoryStatus code) => Code = code;
	}
}
