using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DORLERIA.Interfaces;
using DORLERIA.Namespaces;
using Common;
using static DORLERIA.Extensions.NamespaceExtensions;

namespace DORLERIA.Extensions
{
	public static class FileSystemOperations
	{
    public static void CreateDirectory(this INamespaceIO io, string pathspec)
    {
      var destination = io.GetStats(pathspec);
      // The meaning of needcreate is inverted: false means "write a directory". A missing entry or
      // a delete marker leads to a write, an existing directory is kept, and any other kind
      // throws.
      var needcreate = destination?.Kind switch
      {
        // directory does not exist, create it
        null => false,

        // "null" marker, create to resolve conflict
        Changes.Template.delete=>false,

        // no need to create existing directory
        Changes.Template.directory=>true,

        _=> throw new ApplicationException(
              $"E4275-01: object {pathspec.Quote()} of kind {destination.Kind} already exists."
              ),
      };

      if (!needcreate)
      {
        var directory = ChangeSetFactory.CreateChangeSet().WithElement( ChangeSetFactory.Directory(pathspec) );
        directory = io.Write( directory);
      }
    }


    /// <summary>
    /// Depth 0 lists the direct children by name only, so their kinds are not checked.
    /// </summary>
    public static IEnumerable<string> GetFiles(this INamespaceIO io, string pathspec)
      => io.Read(
          new ReadOptions
          {
            Path = PathBuilder.Parse(pathspec).ToArray(),
            MaximumDepth = 0,
          }
        ).Elements
        .Select(e=>e.Name)
        .ToArray();
  }
}
