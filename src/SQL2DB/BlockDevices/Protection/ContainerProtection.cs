/*
 * Manages the protection entries of one container, where each key identifier maps to an entry
 * holding a stored key cryptogram and, once opened or created, a key handle (CPK). Entries come
 * from stored key headers or from caller credentials. The selected entry, the container key
 * material and the AES provider are built lazily in dependency order: the provider needs the key
 * material, and the key material needs the selected entry. Invalidate discards all three together.
 * GenerateCryptograms and CreateVerificationHeader produce the headers that get persisted, and
 * OpenStream wraps a file with the resulting provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using Common;
using SQL2DB.BlockDevices.Abstract;
using SQL2DB.BlockDevices.Data;
using SQL2DB.BlockDevices.Protection.P4248;
using SQL2DB.BlockDevices.Serialization;
using SQL2DB.Exceptions;
using SQL2DB.PhysicalSchema;
using Security.P4363;


namespace SQL2DB.BlockDevices.Protection
{

  internal class ContainerProtection
  {
    //  ITEMS

    readonly List<ProtectionEntry> _entries;
    /// <summary>
    /// Indexes entries by key identifier only; _entries keeps insertion order, which is the order
    /// ValidateSelectedEntry tries them in.
    /// </summary>
    readonly Dictionary<string, ProtectionEntry> _entrymap;

    //  INPUT CACHE 

    ProtectionVerificationHeader[] _verify;     //  VERIFIER (0) AND VERIFIERMATERIAL (1)

    //  DERIVED

    Lazy<ContainerKeyMaterial> _keymaterial;
    Lazy<ProtectionProvider> _provider;
    Lazy<ProtectionEntry> _selectedentry;

    //  SERVICE

    readonly Lazy<IDatabaseProtectionService> _service;

    //  DERIVED

    protected ProtectionProvider Provider => _provider.Value;
    protected ContainerKeyMaterial ContainerKeyMaterial => _keymaterial.Value;

    public IEnumerable<ProtectionEntry> Entries => _entries;
    public bool IsEnabled { get => 0 < _entries.Count; }

    protected ProtectionManager PM => ProtectionManager.Instance;
    protected ProtectionEntry SelectedEntry => _selectedentry.Value;
    protected IDatabaseProtectionService Service => _service.Value;

    public ContainerProtection(string methodname = null)
    {
      methodname = methodname ?? "password";

      _entries = [];
      _entrymap = [];

      // The service is resolved on first use, so construction does not touch ProtectionManager.
      _service = new(() => PM.GetService(methodname));

      // Invalidate creates the lazy fields and verifier slots; without it the first Provider
      // access would hit null fields.
      Invalidate();
    }

    public override string ToString()
    {
      return GetType().Name;
    }
    
    protected void Trace(bool condition, string message, params object[] data)
    {
      if (condition) Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
    }
    protected void Check(bool condition, string message = default)
    {
      Diagnostics.RuntimeChecking.Check(condition, message);
    }

    /// <summary>
    /// Replaces the lazies instead of resetting values, so anything computed earlier is recomputed
    /// on next access; verifier inputs are dropped as well, while entries and the service are kept.
    /// </summary>
    void Invalidate()
    {
      //  CLEAR PROVIDERS

      _provider = new(ValidateProvider);
      _keymaterial = new(ValidateKeyMaterial);

      _verify = new ProtectionVerificationHeader[2];

      //  CLEAR DERIVED STATE

      InvalidateSelectedEntry();
    }
    void InvalidateSelectedEntry()
    {
      _selectedentry = new(ValidateSelectedEntry);
    }

    /// <summary>
    /// Prefers an entry that already holds an open key handle; otherwise it tries each entry with a
    /// cryptogram in list order and stops at the first that opens. Returns null when there are no
    /// entries or none has a cryptogram, and throws when cryptograms exist but none opens. For
    /// example, entry A without a cryptogram and entry B whose cryptogram fails give closed = 1 and
    /// the exception.
    /// </summary>
    ProtectionEntry ValidateSelectedEntry()
    {
      var closed = 0; ProtectionEntry result = null;

      if (0 < _entries.Count)
      {
        //  CHECK IF KEY HANDLES ARE SET AND USE IT, OR TRY ALL CANDIDATES

        result = _entries.Where(e => e.CPK is not null).FirstOrDefault();

        //  If no key is opened, try all candidates.

        if (result is null) foreach (var entry in _entries.Where(e => e.HasCryptogram))
        {
          // The assignment stores the returned handle on the entry even when it is null, so a
          // failed attempt leaves that entry's CPK null.
          if ((entry.CPK = Service.OpenKeyCryptogram(entry.KeyIdentifier, entry.Header.EncodedCryptogram)) is not null) { result = entry; break; }
          
          closed++;
        }

        if (result is not null)
        {
          Trace(true, $"M4247-07: using protection entry [{result}].");

          Check(result.CPK != null);
        }
        else if (closed == 0)
        {
          Trace(true, $"M4247-07: no protection entry selected.");
        }
        else throw new BlockDeviceException(DB_STATUS.E_PROTECTION_APPLIES, "E4247-05: protection applies.");
      }
      else
      {
        Trace(true, $"M4247-07: no protection entry selected.");
      }

      return result;
    }
    /// <summary>
    /// With a verifier in slot 0, the key material is unprotected from it using the selected CPK;
    /// otherwise new P4248 key material with a 16-byte random file key is created, which
    /// CreateVerificationHeader(1) can later persist.
    /// </summary>
    ContainerKeyMaterial ValidateKeyMaterial()
    {
      ContainerKeyMaterial result = null;

      if (SelectedEntry is { } selected)
      {
        if (_verify[0] is { } verifier)
        {
          //  If you have a verifier, deserialize. Verifier required input protected with CPK.

          result = BlockSerializer.DeserializeContainerKey(Service.UnProtect(selected.CPK, verifier.Data));
        }
        else
        {
          result = new();

          result.Algorithm = ContainerProtectionAlgorithm.P4248;
          result.FileEncryptionKey = Service.CreateRandom(16);
        }
      }

      // Only a shortened SHA-256 digest of the file key is traced, not the key bytes.
      Trace(true, $"M4249-21: using file encryption key (FEK) {DigestFormatter.To20String(result.FileEncryptionKey.ToSHA256())}.");

      return result;
    }
    /// <summary>
    /// Reading ContainerKeyMaterial here forces the key material, and through it the selected
    /// entry, to be resolved.
    /// </summary>
    ProtectionProvider ValidateProvider()
    {
      return new P4248ProtectionProvider(ContainerKeyMaterial.FileEncryptionKey);
    }

    #region [public]

    public void Clear() { Invalidate(); } 

    /// <summary>
    /// Aggregates an encoded key header.
    /// </summary>
    /// <param name="keyheader">The key header to aggregate.</param>
    /// <remarks>
    /// If an entry with the same key identifier already exists, its header is replaced. Otherwise, a new entry is added.
    /// </remarks>

    public void Add(ProtectionKeyHeader keyheader)
    {
      if (keyheader.KeyIdentifier is not { } keyid) throw new ArgumentNullException("E4249-20: missing key-identifier.");

      // When an entry for this key identifier already exists, the method identifier passed here is
      // not applied; only the header is replaced.
      GetEntry(keyid, keyheader.MethodIdentifier).Header = keyheader;
    }

    /// <summary>
    /// Adds the supplied credential to the service and registers an entry for its key identifier.
    /// </summary>
    /// <param name="p">The protection parameters.</param>

    public bool Add(ProtectionParameters p)
    {
      var id = p.KeyIdentifier;

      if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("E4281-01: key-identifier required.");

      if (p.Credential is not { } pc) throw new ArgumentException("E4281-04: credential required.");

      // Registers the credential and creates an entry with no header, which GenerateCryptograms
      // fills later; the method returns true whenever it does not throw.
      Service.AddCredential(pc); GetEntry(id, p.Method); return true;
    }
    public void Add(ProtectionVerificationHeader verify, int step)
    {
      // step indexes the two verifier slots directly, so only 0 and 1 fit; ValidateKeyMaterial
      // reads slot 0.
      _verify[step] = verify;
    }

    /// <summary>
    /// Wraps this instance into a file-stream instance with encryption enabled.
    /// </summary>
    public ProtectedFileStream OpenStream(FileStream physicalfile)
    {
      // The file's current position becomes offset zero of the protected stream and is the base
      // for every later block offset.
      return new ProtectedFileStream(physicalfile, physicalfile.Position, Provider);
    }

    /// <summary>
    /// Generates cryptograms for every client-supplied credential.
    /// </summary>

    public void GenerateCryptograms()
    {
      // Reuses the selected entry's key handle, or creates one key when none is open, so every new
      // cryptogram wraps the same container key. Only entries without a header get a cryptogram,
      // and those entries also receive the handle.
      int done = 0;

      if (IsEnabled)
      {
        var handle = SelectedEntry?.CPK;

        if (handle is null)
        {
          handle = Service.CreateKey();

          Trace(true, $"M4247-11: [{handle}] => CPK created.");
        }

        foreach (var entry in _entries)
        {
          if (entry.Header is null)
          {
            var protection = Service.GenerateKeyCryptogram(handle, entry.KeyIdentifier);

            entry.CPK = handle;
            entry.Header = new(entry.Method, entry.KeyIdentifier, protection);

            done++; 
          }
        }

        Trace(true, $"M4247-19: generated {done} cryptograms.");

        // If selection had resolved to null, it is reset so the next access can pick an entry that
        // now holds the handle.
        if (SelectedEntry == null) InvalidateSelectedEntry();
      }
    }

    #endregion

    /// <summary>
    /// Step 1 serializes the container key material and protects it with the selected CPK; step 2
    /// yields a fixed UTF-8 marker; any other step throws.
    /// </summary>
    public ProtectionVerificationHeader CreateVerificationHeader(int step) //  should always return a header object
    {
      ProtectionVerificationHeader result = new();

      if (step == 1)
      {
        var serialized = BlockSerializer.SerializeContainerKey(ContainerKeyMaterial);

        result.Data = Service.Protect(SelectedEntry.CPK, serialized);
      }
      else if (2 == step)
      {
        result.Data = "$$$__VERF_2__$$$".ToUTF8();
      }
      else
      {
        throw new ArgumentException("E4247-16: step invalid.");
      }

      Check(result.Data != null);

      return result;
    }
    
    /// <summary>
    /// Creates the entry the first time a key identifier is seen and adds it to both the map and
    /// the ordered list, keeping them in step.
    /// </summary>
    ProtectionEntry GetEntry(string keyid, string method)
    {
      if (!_entrymap.TryGetValue(keyid, out var entry))
      {
        entry = new(method, keyid); _entrymap.Add(keyid, entry); _entries.Add(entry);
      }

      return entry;
    }

  }

}
