/*
 * Stores content blobs in the database under their SHA-256 key and fetches them back, through
 * stored procedures. Put hashes the incoming stream while buffering it in memory, then sends key
 * and bytes in one call; Get looks content up by key and returns the stored stream.
 */
using DORLERIA.Database.Abstract;
using global::Security.Streams;
using System;
using System.Data;
using System.IO;
using Common;
using Common.Data;

namespace DORLERIA.Database
{
  internal class AONDBCacheRepository
    : AONDBObject
    , IStreamRepository
    , IRepository
  {
    #region Construction

    public AONDBCacheRepository(Func<IDbConnection> callback)
    {
      // The factory is called once per Get and once per Put, each time handing a new connection to
      // a DbCommandContext.
      Connection = callback;
    }
    #endregion

    internal Func<IDbConnection> Connection { get; }
    /// <summary>
    /// "." is the location that DB4183Namespace.ResolveRepository maps to this repository, and the
    /// one DORLERIADatabaseWriter treats as the default.
    /// </summary>
    public string Location => ".";

    public Stream Get(byte[] digest, object parameter = null)
    {
      Trace(true, "M4188-06: DORLERIA database GET [" + DigestFormatter.To7String(digest) + "] ...");
      var result = default(Stream);

      // Invoke the database read procedure for returning a single entry's contents with
      // the supplied digest argument.
      //
      var command =
      new DbCommandContext(Connection(), true);

      using (command as IDisposable)
      {
        command.PrepareProcedure("DORLERIA_P_Repository_GET");
        command.AddParameter("ContentKey", digest);

        using (var reader = command.Command.ExecuteReader())
        {
          // The procedure must return a row; the content is read from its second column (index 1).
          Check(reader.Read());

          result = reader.ReadStream(1);
        }
      }
      return result;
    }

    public bool Head(byte[] digest, object parameter = null)
    {
      Trace(true, "M4188-05: TODO: DORLERIA database HEAD");
      throw new NotSupportedException();
    }

    public byte[] Put(Stream stream, object parameter = null)
    {
      Trace(true, "M4186-13: DORLERIA database PUT [" + stream + "] ...");
      var result = default(byte[]);

      using (var memory = new MemoryStream())
      using (var digestwrite = new SHA256DigestWriteStream(memory))
      using (DbCommandContext
             command = new DbCommandContext(Connection(), true))
      {
        // All input must pass through the hashing stream before GetDigest is read, and memory is
        // rewound so the Content parameter is read from its first byte.
        stream.CopyTo(digestwrite);
        memory.Position = 0;

        // Prepare stored procedure call:
        //
        command.PrepareProcedure("DORLERIA_P_Repository_PUT");
        command.AddParameter("ContentKey", digestwrite.GetDigest());
        command.AddParameter("Content", memory);

        Trace(true, "M4186-12: DORLERIA database PUT:", command.ToDebugString());

        using (var reader = command.Command.ExecuteReader())
        {
          Check(reader.Read());
          // The first column must equal 5; the value returned is whatever binary the procedure
          // yields in column 1.
          Check(5 == reader.ReadInt32(0));

          result = reader.ReadBinary(1);
        }
      }
      return result;
    }
  }
}
