/*
 * Declares the client status codes and the handler signature through which they reach subscribers,
 * inside a ClientStatusEventArgs.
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
  public enum ClientStatusCode : int {
    /// <summary>
    /// Zero is the default of an unset field, so a status never assigned reads as Unspecified.
    /// </summary>
    Unspecified = 0,
    ClientConnected = 1,
    ClientTerminates = 2,
    NotOperational = 3,
  }

  public delegate void ClientStatusEventHandler(object sender, ClientStatusEventArgs args);
}
