/*
 * Declares a status channel for collection manager clients: Dispatch takes a
 * ClientStatusEventArgs, and ClientStatusReported is an event whose handlers receive the same
 * argument type.
 */
using DORLERIA.FileSystems;
using DORLERIA.Messages;
using DORLERIA.Security;
using System.Collections.Concurrent;
using Security.Context;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using System.Dynamic;
using DORLERIA.Publications.Data;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Collections.Inventory;
using DORLERIA.Changes;
using DORLERIA;
using DORLERIA.Collections.Abstract;

namespace DORLERIA.Collections.Abstract {
  public interface ICollectionManagerClients {
    event ClientStatusEventHandler ClientStatusReported;
    void Dispatch(ClientStatusEventArgs args);
  }
}
