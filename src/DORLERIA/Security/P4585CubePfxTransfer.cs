using System;
using System.IO;
using System.Linq;
using System.Data;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Security;
using Security.Context;
using Serialization;

using Common;
using DORLERIA.Security.Data;
using DORLERIA.Repositories;

using DRATAVEL;
using DRATAVEL.Data;
using DORLERIA.Drivers.CUBE;

namespace DORLERIA.Security {
  /*##############################################################################################
   *                                      PfxTransfer
   *############################################################################################*/

  /// <summary>
  /// This transfer implementation allows to obtain the PFX encoded security context in the DORLERIA/CUBE
  /// infrastructure by locating a repository and transferring the security context non-local
  /// to the security of the resource.
  /// </summary>
  public class P4585CubePfxTransfer {

    #region private classes

    /// <summary>
    /// Implements an anchor generator for a given token.
    /// </summary>
    private class AnchorGenerator {

      /// <summary>
      /// Allocate an instance of the anchor generator for a given token.
      /// </summary>
      /// <param name="tc">The text of the token to generate the anchors with</param>
      public AnchorGenerator(string tc) {
        this._tc = tc;
        this._current = tc.ToSHA256();
      }

      /// <summary>
      /// Gets the next anchor in the sequence. Multiple instances of the object created for the
      /// same token are guaranteed to compute the exact same sequence.
      /// </summary>
      /// <returns>Gets the next anchor.</returns>
      public byte[] GetNextAnchor() {
        this._current = (this._tc + ":" + this._current.ToBase32()).ToSHA256();
        return this._current;
      }

      private byte[] _current;
      private readonly string _tc;
    }

    /// <summary>
    /// The basis for the PFX transfer context classes.
    /// </summary>
    private abstract class TransferContext {

      /// <summary>
      /// Allocate the execution context for the instance of the transfer driver.
      /// </summary>
      /// <param name="parent">The parent PFX transfer instance.</param>
      public TransferContext(P4585CubePfxTransfer parent) {
      }
    }

    /// <summary>
    /// The export context for a post-request to the PFX transfer endpoint.
    /// </summary>
    private class ExportContext : TransferContext {
      public ExportContext(P4585CubePfxTransfer parent, byte[] pfxcontent,
        SecurityExportParameters pex) : base(parent) {
      }
    }

    #endregion

    #region Instance variables

    /// <summary>
    /// The size of the chunks in which the encoded PFX content is attached.
    /// </summary>
    public const int AttachmentChunkSize = 512;

    /// <summary>
    /// The repository locator or identifier of the repository that is supposed to handle this
    /// thing.
    /// </summary>
    public IRepositoryLocator Repository {
      get; set;
    }

    /// <summary>
    /// The secret key to use when the PFX content is encoded.
    /// </summary>
    public string Password {
      get; set;
    }

    /// <summary>
    /// The security context -- the client or authenticated operator.
    /// </summary>
    public ISecurityContext Security {
      get; set;
    }

    /// <summary>
    /// The provider that will export the certificates directly from the stores or accept importing
    /// the certificates to the operator ...
    /// </summary>
    public ISecurityTransfer Provider {
      get; set;
    }

    #endregion

    #region Construction

    /// <summary>
    /// Allocates an instance of the security transfer driver.
    /// </summary>
    public P4585CubePfxTransfer() {
    }

    #endregion

    #region Tracing and diagnostics

    /// <summary>
    /// Gets the string representation of the instance.
    /// </summary>
    /// <returns>Gets the type of the class in string translation</returns>
    public override string ToString() {
      return this.GetType().Name;
    }

    /// <summary>
    /// Traces the action of the transport handler. The message is visible in the 
    /// debug log.
    /// </summary>
    /// <param name="condition">Indicates if the message is traced.</param>
    /// <param name="message">The message to be traced.</param>
    /// <param name="data">The data associated with the error message.</param>
    protected void Trace(bool condition, string message, params object[] data) {
      if (condition) {
        Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
      }
    }


    /// <summary>
    /// Validate that the client is acceptable for operation.
    /// </summary>
    /// <returns>The client of the repository.</returns>
    /// <exception cref="ArgumentException">If no repository is configured.</exception>
    private IBRIRORIOClient ValidateClient() {

      if (this.Repository == null) {
        throw new ArgumentException("E5115-16: PFX transfer repository required.");
      }

      this.Repository.GetRepositoryService<IBRIRORIOClient>(out var client, this.Security);

      return client;
    }

    #endregion

    #region IAONSecurityTransfer implementation

    /// <summary>
    /// Encodes the client's certificates in P.12 format encrypted with a password that is supplied
    /// by the client. This will create a temporary identifier through which the contents may then
    /// be obtained.
    /// </summary>
    /// <returns>A new instance of the download token.</returns>
    public async Task<SecurityTransferToken> Establish() {

      // Perform the request for obtaining (self-)security in the PFX format.
      var pfxcontent = await this.EncodeCredential();

      var xtoken = new SecurityTransferToken();
      xtoken.Location = this.Repository.Location;
      xtoken.Expires = DateTime.UtcNow.AddSeconds(600);
      xtoken.TransferCode = this.AllocateTransferCode();

      var anchgen = new AnchorGenerator(xtoken.TransferCode);
      var attachac = this.BuildAccessControl();

      // Pass to the repository the content of the encoded PFX information in chunks, each
      // attached under the next anchor derived from the transfer code.
      using (var client = ValidateClient()) {
        using (var s = new MemoryStream(pfxcontent)) {
          while (s.Position < s.Length) {
            var len = Math.Min(s.Length - s.Position, AttachmentChunkSize);
            var content = s.ReadBuffer(len);
            // compute the anchor for the content to be attached
            var anchor = anchgen.GetNextAnchor();
            var coreattach = new[] { new AttachParameters() {
            // Attach the parameters for the encoded portion of the certificate.
            ContentType = "application/octet-stream",
            Expires = xtoken.Expires, AccessControl = attachac,
            Content = content, Index = ".", ContentKey = content.ToSHA256()
          } };
            // now compute the attachment signature, see the Cube driver documentation for
            // the basis which is used in this scenario ...
            coreattach[0].Signature = this.Security.ComputeAttachmentSignature(anchor, coreattach[0]);
            // submit the attachment
            await client.Attach(anchor, coreattach);
          }
        }
      }
      this.Trace(true, "M4586-13: transfer token attached " + pfxcontent.Length + " bytes.");
      return xtoken;
    }

    /// <summary>
    /// Acquires the security context from the repository at the location in the passed download
    /// token by reading the attached chunks that belong to the transfer code.
    /// </summary>
    /// <param name="argument">The download token.</param>
    /// <returns>The acquired security context.</returns>
    public async Task<ISecurityContext> Acquire(SecurityTransferToken argument) {

      // Read the content from the repository until we receive all the available information
      var pimport = new SecurityImportParameters();
      pimport.Password = this.Password;

      // The anchors are derived from the transfer code.
      var anchgen = new AnchorGenerator(argument.TransferCode);

      // A token that names its repository is read from there rather than the configured one.
      if (argument.Location != null) {
        this.Repository = RepositoryManager.Lookup(argument.Location);
      }

      var qparam = new QueryParameters() {
        Direction = QueryDirection.Forward, ContentType = "application/octet-stream",
        ContentIndex = ".", Fetch = 1
      };

      using (var client = ValidateClient()) {
        using (var s = new MemoryStream()) {
          for (; ; ) {
            var query = new QueryRequest() {
              AnchorKey = anchgen.GetNextAnchor(), Parameters = qparam, WantContent = true
            };

            var qresult = await client.Query(query);
            var attrib = qresult.Attachments?.FirstOrDefault();
            if (attrib == null) {
              break;
            }
            s.Write(attrib.Content);
          }

          this.Trace(true, "M4586-12: received " + s.Length.ToString() + " bytes ...");
          pimport.Content = s.ToArray();
        }
      }

      if (pimport.Content.Length == 0) {
        throw new FileNotFoundException("E4587-17: credential acquisition failed; " +
          "no information related to the given transfer-code was found in repository " +
          this.Repository.Location.Quote() + ".");
      }

      return await this.Provider.Import(pimport);
    }

    private string AllocateTransferCode() {
      return RandomNumberGenerator.GetString("0123456789", 16);
    }

    private async Task<byte[]> EncodeCredential() {
      var extparams = new SecurityExportParameters();
      extparams.Password = this.Password;
      return await Provider.Export(this.Security, extparams);
    }

    private AttachmentAccessControl BuildAccessControl() {

      // Anybody can download the content; anybody with the knowledge of the transfer code
      // can derive the anchors of the content.
      var mentry = Enumerable.Empty<AccessControlEntry>();
      var ace = new AccessControlEntry() {
        // Give anonymous users read access to the attachment content.
        Privilege = AccessPrivilege.Read, UserName = "anonymous"
      };

      mentry = mentry.Concat(new[] { ace });
      var accessc = new AttachmentAccessControl();
      accessc.Entries = mentry.ToList();
      return accessc;
    }

    #endregion
  }
}
