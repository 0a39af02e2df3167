/*
 * Declares one cached manifest entry: its path, parent provider, manifest, its own Change
 * alongside the ChangeSet, a discarded flag, and a Source that may be null. IsReady returns a
 * Task, and ReadContent opens content by a path relative to the entry.
 */
using DORLERIA.Changes;
using DORLERIA.Security;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Trace = System.Diagnostics.Trace;
using DORLERIA.Manifest.Builder;
using System.IO;

namespace DORLERIA.Manifest {
  public interface IManifestEntry {
    ChangeSet ChangeSet { get; }
    string[] Path { get; }
    IServiceProvider Parent { get; }
    IPublicationManifest Manifest { get; }
    Change Self { get; }
    IManifestSource Source { get; } // can return null
    bool WasDiscarded { get; }
    Task IsReady();
    Task<Stream> ReadContent(IEnumerable<string> relativepath);
  }
}
