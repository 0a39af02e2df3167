/*
 * Declares a provider bound to a collection manager, mount point and prefix; Run returns an int.
 */
using DORLERIA.Interfaces;
using System;
using DORLERIA.Collections.Abstract;

namespace DORLERIA.Interfaces {
  public interface IFspProvider {
    ICollectionManager Collections { get; set; }
    string MountPoint { get; set; }
    string Prefix { get; set; }
    event EventHandler Started;
    int Run();
    void Stop();
    void UnMount();
  }
}
