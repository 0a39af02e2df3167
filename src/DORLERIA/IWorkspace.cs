/*
 * Declares a workspace on top of ICollectionManagerBase, adding inventory available and mounted
 * flags, an application host URI, a workspace key, an async Register that takes an untyped
 * argument, and an async Close. Subscribers learn of inventory status changes through
 * InventoryStatusChanged and of closing through WorkspaceClosed.
 */
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Collections.Inventory;
using DORLERIA.Manifest.Builder;
using DORLERIA.Repositories;
using DORLERIA.Security;
using Security.Context;
using System;
using System.Threading.Tasks;
using DORLERIA.Streams;
using DORLERIA.Dashboard;
using DORLERIA.Publications.Data;
using DORLERIA.Collections.Data;
using DORLERIA.Manifest;
using DORLERIA.Messages;
using DORLERIA.Publications;
using DORLERIA.Collections.Abstract;

// Active Open Namespace Repository Workspace Interface
namespace DORLERIA {
  public interface IWorkspace : ICollectionManagerBase {
    event InventoryStatusEventHandler InventoryStatusChanged;
    event EventHandler WorkspaceClosed;
    bool IsInventoryAvailable { get; }
    bool IsInventoryMounted { get; }
    string ApplicationHostURI { get; set; }
    string WorkspaceKey { get; }
    Task Register(object argument);
    Task Close();
  }
}
