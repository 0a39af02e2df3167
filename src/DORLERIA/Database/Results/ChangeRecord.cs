/*
 * Public-field record of one change: its path, kind, times, content digest, repository, stream
 * locator, author, size, depth and aggregation flag.
 */
using DORLERIA.Changes;
using System;
using System.Collections.Generic;

namespace DORLERIA.Database.Results
{
  public class ChangeRecord
  {
    public List<string> ItemPath;
    public Template Kind;
    public DateTime ContainerTime;
    public DateTime Incarnation;
    public DateTime ChangeTime;
    public byte[] OriginalDigest;
    public string RepositoryURI;
    public byte[] StreamLocator;
    public string Author;
    public long? FileSize;
    public DateTime RTS;
    public int Depth;
    public bool IsAggregated;
  }
}
