/*
 * Inventory lifecycle states, plus the handler that receives InventoryStatusEventArgs.
 */
namespace DORLERIA.Collections.Inventory {
  public enum InventoryStatus : int {
    Undefined = 0,
    Ready = 1,
    Closing = 2,
    Closed = 3,
  }

  public delegate void InventoryStatusEventHandler(object sender, InventoryStatusEventArgs args);
}
