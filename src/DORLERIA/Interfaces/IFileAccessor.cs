/*
 * Declares a file accessor opened exclusively or shared, with its content stream and a modified
 * event.
 */
using Common;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DORLERIA.Interfaces {
  public interface IFileAccessor {
    Stream Content { get; }
    string FileName { get; }
    bool IsOpen { get; }
    event EventHandler FileModified;
    Task Open(bool exclusive);
    Task Close();
  }
}
