using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

using Security;
using Security.Context;
using Security.P4536;
using Security.P4536.Data;
using Security.Interfaces;

using Common;
using Serialization.BER;

using DORLERIA.Changes;
using DORLERIA.Drivers.CUBE;
using DORLERIA.Exceptions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Replication;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security.Data;
using DORLERIA.Security.Collections;
using DORLERIA.Security.Groups;

namespace DORLERIA.Security {

  /*##############################################################################################
   *                                       GroupSecurityMapper
   *############################################################################################*/

  /// <summary>
  /// Constructs the security-group relations instance for a given collection. The anchor for the
  /// data is the SHA256 of the associated collection-URI.
  /// </summary>
  public class GroupSecurityMapper : IGroupSecurityMapper {

    #region Instance variables

    /// <summary>
    /// Gets the anchor for all data associated with a group-security. The anchor is the SHA-256 of
    /// the <see cref="CollectionURI"/>.
    /// </summary>
    public byte[] Anchor {
      // Recomputed from CollectionURI on every read, so the quorum and the certificates are only
      // found again under the same URI; changing CollectionURI in the middle of Apply splits the
      // writes across two anchors.
      get {
        return this.CollectionURI.ToSHA256();
      }
    }

    /// <summary>
    /// Gets a static value for the content type of membership – group-certificate attachments.
    /// </summary>
    public string GroupCertificateAttachmentContentType {
      // Both the certificate search and PublishCertificate filter on this value, so changing it
      // hides every certificate already stored under the old one.
      get {
        return "quasadex/group-cert-4535-09";
      }
    }

    /// <summary>
    /// Gets a static value for the content type of the quorum – the signature of the group that
    /// allows to establish a proof of ownership over the collection.
    /// </summary>
    public string GroupQuorumACT {
      // ReadGroupQuorum and WriteGroupQuorum must agree on this value; with a different value no
      // quorum is found, and Apply writes a fresh one.
      get {
        return "quasadex/group-quorum-4538-05";
      }
    }

    /// <summary>
    /// Gets or sets the URI of the collection whose group security is managed.
    /// </summary>
    public string CollectionURI {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the repository locator which is used to invoke activities as well as resolve
    /// certificates.
    /// </summary>
    public IRepositoryLocator Repository {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the security context that is checked when requests are made to infrastructure
    /// that supports the collection group security services.
    /// </summary>
    public ISecurityContext Actor {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the manifest cache that is required to attach certificates.
    /// </summary>
    public IManifestCache ManifestCache {
      get;
      set;
    }

    /// <summary>
    /// Gets or sets the member certificate resolver that is used to resolve names to certificates.
    /// </summary>
    public ICertificateResolver Resolver {
      get;
      set;
    }

    /// <summary>
    /// Gets a repository access context that can be used to search for group certificates.
    /// </summary>
    public IRepositoryAccessContext RAC {
      // A new context is built on each access and wraps whatever Actor holds at that moment.
      get {
        return new SimpleRepositoryAccessContext(this.Actor);
      }
    }

    #endregion

    #region Construction

    /// <summary>
    /// Creates a new instance of the group-security implementation that interacts with a given
    /// named repository to establish the security context for group membership of the indicated
    /// collection.
    /// </summary>
    public GroupSecurityMapper() {
    }

    #endregion

    #region Trace and assertion checking facilities

    /// <summary>
    /// Gets a boolean value indicating if tracing is enabled for the group-security type.
    /// </summary>
    protected bool Verbose {
      get {
        return ClassTrace.IsTraceEnabled(typeof(GroupSecurityMapper));
      }
    }

    /// <summary>
    /// Gets the string representation of the group security mapper.
    /// </summary>
    /// <returns>The name of the type.</returns>
    public override string ToString() {
      return this.GetType().Name;
    }

    /// <summary>
    /// Accepts a trace message; this overload submits nothing.
    /// </summary>
    /// <param name="condition">Indicates whether the message should be submitted.</param>
    /// <param name="message">The text of the message, may contain {} templates.</param>
    /// <param name="data">The context data, to be included in the message.</param>
    [System.Diagnostics.Conditional("DEBUG")]
    protected void Trace(bool condition, string message, params object[] data) {
    }

    /// <summary>
    /// Submits a message with the given severity if the associated condition is met and the
    /// diagnostics compilation constant is met.
    /// </summary>
    /// <param name="condition">Indicates if the message should be included.</param>
    /// <param name="severity">Indicates the message severity – logging severity.</param>
    /// <param name="message">The message that is submitted.</param>
    /// <param name="data">Specialized information on templated messages.</param>
    [System.Diagnostics.Conditional("DEBUG")]
    protected void Trace(bool condition, LogSeverity severity, string message, params object[] data) {
      // Calls are dropped from builds without DEBUG, and their arguments are not evaluated there
      // either.
      if (condition) {
        Log.CreateDebug().WithHeader(
          "[{0,-30}] {1}", this, message).WithData(data).Submit();
      }
    }

    /// <summary>
    /// Submits a warning that highlights the indicated condition. The warning is included in the
    /// debug log.
    /// </summary>
    /// <param name="condition">Indicates whether the warning should be submitted.</param>
    /// <param name="message">An indication of the situation that is to be signalled.</param>
    /// <param name="data">The context data of the signalled situation.</param>
    [System.Diagnostics.Conditional("DEBUG")]
    protected void Warning(bool condition, string message, params object[] data) {
      if (condition) {
        Log.CreateWarning().WithHeader(
          "[{0,-30}] {1}", this, message).WithData(data).Submit();
      }
    }

    /// <summary>
    /// Checks the indicated condition and throws an exception if it is not met.
    /// </summary>
    /// <param name="condition">The expected condition for the exception to not be thrown.</param>
    /// <param name="message">The message sent to the exception if the condition is not met.</param>
    /// <exception cref="ApplicationException">If the given condition is not met.</exception>
    protected void Check(bool condition, string message) {
      // Apply uses this for its preconditions, so a failed rule surfaces as ApplicationException
      // rather than a domain exception.
      if (!condition) {
        throw new ApplicationException(message);
      }
    }

    #endregion

    #region Status Management operations

    /// <summary>
    /// Gets the current status of the <see cref="GroupSecurityMapper"/> object as it is recorded
    /// with the services at the respective repository identified by the 
    /// <see cref="GroupSecurityMapper.Repository"/> for the collection indicated by the 
    /// <see cref="GroupSecurityMapper.CollectionURI"/>.
    /// </summary>
    /// <returns>Gets the group certificate collection, including group quorum.</returns>
    public async Task<GroupSecurityStatus> GetStatus() {

      // Quorum stays null when no quorum record exists; Certificates follow search order, which is
      // not sorted.
      var result = new GroupSecurityStatus();
      result.Anchor = this.Anchor;

      // Read the group quorum - the PartyScript - EITHER the data is present (and resolved) or it
      // is not available; don't get confused.
      result.Quorum = await this.ReadGroupQuorum();

      // We read the group certificate data from the repository.
      var gcc = await this.ReadGroupCertificates();
      // Record also the collection of group certificates that we have acquired ...
      result.Certificates = (await this.ConvertCertificates(gcc)).ToList();
      // Done, return the security and group status of the collection ...
      return result;
    }

    /// <summary>
    /// Gets the membership status of the current actor in regards to the given collection. Uses the
    /// <see cref="GroupSecurityMapper.Actor"/>. If the actor is not available or is not a part of
    /// the certificate store, will return anonymous membership status instead.
    /// </summary>
    /// <returns>Gets the group membership status of the current actor.</returns>
    public async Task<IGroupMemberStatus> GetMemberStatus() {
      // Reads the certificates afresh on each call; nothing is cached between calls.
      var gcc = await this.ReadGroupCertificates();
      return await this.ExtractMemberStatus(gcc);
    } 

    /// <summary>
    /// Applies the changes recorded in the fully initialized instance of sharing-group and
    /// publishes them across all the resources of a collection. The collection must exist. If the
    /// collection does not exist, use the <see cref="CollectionOperations"/> to create it first.
    /// </summary>
    /// <param name="sgroup">The sharing-group to be recorded.</param>
    /// <returns>A task that when complete marks expected completion.</returns>
    public async Task Apply(SharingGroup sgroup) {

      // Filled from exactly one of two places: the collection security acquired on first setup, or
      // the actor's existing member status. Every certificate below is published with this same
      // key.
      ICollectionProtectionKey cpk = null; // the CPK which is shared across the group ...

      // First verify that we are in the actor-role for the sharing group.
      var sparticipant = sgroup.GetParticipant(this.Actor.UserName);

      // Verify that at all, we're a participant ...
      this.Check(sparticipant != null, "E4538-12: actor must be participant.");

      // Verify that the role is an owner, we're not going to apply the update as an outsider.
      this.Check(sparticipant.Role == SharingRole.Owner, "E4538-13: actor must be in owner-role.");

      // First pull the group quorum, we need this one - or create a new one if not present.
      var gquorum = await this.ReadGroupQuorum();
      // The freshly written quorum is read back, so OwnerUserNames comes from the signatures on
      // the stored record.
      if (gquorum == null) {
        gquorum = await this.WriteGroupQuorum();
      }

      // So, let's load the current group data, we need this one to add or remove membership
      // certificates.
      var existing = await this.ReadGroupCertificates();

      // Verify the current status of the group, we might need to set it up for the first time.
      var astatus = await this.ExtractMemberStatus(existing);
      // This also covers an actor with no entry at all when neither "public" nor "anonymous" has
      // one, because ExtractMemberStatus then reports Unavailable.
      if (!astatus.IsAvailable) {

        // Verify that the actor may do this: try to mitigate suicide attempt from the caller.
        // This applies when the caller is not in the quorum, but still wants to set up the quorum
        // also this applies when the group doesn't exist but the caller wants to create it.
        // IN EITHER CASE, the quorum ruleset applies. If the caller is not in the quorum, we do
        // not allow the group to be created.
        if (!gquorum.OwnerUserNames.Contains(this.Actor.UserName)) {
          // Only a quorum signer may set up the group. A caller outside the quorum is refused even
          // when no certificates exist yet.
          throw new CollectionInaccessibleException(
            "E4539-18: group inaccessible.");
        }

        // We're in the quorum, so check if the group exists at all; an existing group that we
        // cannot access is not recovered.
        if (!existing.IsEmpty) {
          // Setup only runs on an empty group. Existing certificates that grant the actor nothing
          // are not replaced.
          throw new CollectionInaccessibleException("E4536-09: group inaccessible.");
        }

        // Create the collection, by acquiring security may create if AllowCreate is enabled.
        var cspars = new CollectionSecurityParameters() {
          CollectionURI = this.CollectionURI,
          Repository = this.Repository,
          AllowCreate = true,
          Actor = this.Actor,
        };

        // Its CPK becomes the key handed to every member certificate in this call.
        var cs = await DORLERIASecurityOperations.AcquireCollectionSecurity(
          this.Actor, this.CollectionURI,
          this.Repository, true, null, null);
        // For a new group, the CPK is taken from the freshly acquired collection security.
        cpk = cs.CPK;
      }
      else {
        // For an existing member, the CPK is taken from the actor's current status, so existing
        // members keep the same key.
        cpk = astatus.CPK;
      }

      // Apply the group-membership changes to the memory entry.
      existing.Apply(this, sgroup);

      // Verify that we have a CPK for the publish ops ...
      this.Check(cpk != null, "E4539-20: CPK required.");

      // Select all the certificates that need to be published
      var toupdate = existing.Certificates.Where(c => c.Action == GroupCertificateAction.Publish);
      // Both queries are deferred. They see the actions set by existing.Apply and are evaluated
      // twice, once by Any and once by Select.
      var toconceal = existing.Certificates.Where(c => c.Action == GroupCertificateAction.Conceal);

      // Now publish them as is, do this simultaneously for all members of the group ...
      if (toupdate.Any()) {
        // Publishes run concurrently. If one fails, WhenAll throws after all of them finish, the
        // conceal step below is skipped, and publications that already completed stay in place.
        await Task.WhenAll(toupdate.Select(c => this.PublishEntry(c, cpk)));
      }

      // Now conceal the certificates that need to be concealed.
      if (toconceal.Any()) {
        // Concealment only starts once every publish has succeeded.
        await Task.WhenAll(toconceal.Select(this.ConcealCertificate));
      }

      // Done, assume that the certificates have been updated, it the change-set
      // did not apply it would have thrown an exception.
      return;
    }

    #endregion

    #region GroupSecurityMapper operations

    /// <summary>
    /// A configured Resolver is required. A lookup error is rethrown as is, and a lookup without a
    /// security context fails with "certificate not found".
    /// </summary>
    internal async Task<ISecurityContext> GetSecurity(string username, bool nothrow = false) {
      if (this.Resolver == null) {
        throw new ArgumentException("E4536-10: certificate resolver unavailable.");
      }
      var cr = await this.Resolver.Lookup(username);
      var xr = cr.Error;
      if (xr != null) {
        throw xr;
      }
      if (cr.Security == null) {
        throw new ApplicationException("E4537-06: certificate not found.");
      }
      return cr.Security;
    }

    internal ISecurityContext ResolveSigner(string username) {
      // Blocks until the lookup completes. A failure from GetSecurity surfaces wrapped in an
      // AggregateException.
      return this.GetSecurity(username, true).Result;
    }

    /// <summary>
    /// Reads the group quorum from the data store. The quorum defines the list of entities that
    /// believe the group memberships are disposed the way as they are. It also records a reference
    /// to the latest definition of the group membership. If the quorum data cannot be discovered,
    /// the result is a null reference.
    /// </summary>
    /// <returns>The basis of the group quorum ruleset – signatures of the quorum members.</returns>
    private async Task<GroupQuorumData> ReadGroupQuorum() {
      // Use the remote publication services to read the collection quorum publications.
      this.Repository.GetRepositoryService<IPublicationService>(
        out var psvc, this.Actor);

      // Read the latest quorum record from the quorum, there ought to be only one.
      var pr = psvc.Read(new PublicationReadParameters() {
        Forward = true,
        AnchorKey = this.Anchor,
        ContentType = this.GroupQuorumACT
      });

      // There must be only one of them, if the group-quorum exists ...
      var record = (await pr.ReadNext(0)).FirstOrDefault();

      // Return the content of the collection group quorum, which is the basis to extract the
      // collection owners ...
      if (record != null) {
        // Only the first record read forward counts. Its ContentKey becomes the reference, and its
        // signers become the owners.
        return new GroupQuorumData() {
          RefersToAnchorKey = record.ContentKey,
          // Fill the names of the signers as group owners ...
          OwnerUserNames = record.Signatures.Select(s => s.UserName).ToList()
        };
      }

      // So there's not yet a group for the given collection ...
      else {
        // Null means no quorum has been published under this anchor; Apply reacts by writing one.
        return null;
      }
    }

    /// <summary>
    /// Writes an empty quorum for the collection and return the result.
    /// </summary>
    /// <returns>The newly created empty quorum for the collection.</returns>
    private async Task<GroupQuorumData> WriteGroupQuorum() {

      // Locate the publication services to publish the membership certificate ...
      this.Repository.GetRepositoryService<IPublicationService>(out var psvc, this.Actor);

      // Populate the initial state of the quorum with a random content key.
      var payload = new byte[32];
      // The 32 random bytes give each newly written quorum a distinct content key that refers to
      // no earlier definition.
      RandomNumberGenerator.Create().GetBytes(payload);

      // Just write an empty quorum - no reference - same as beginning of chain ...
      var wr = new PublicationWriteParameters() {
        Anchors = new byte[][] { this.Anchor }.ToList(),
        ContentType = this.GroupQuorumACT,
        ContentKey = payload,
        AttachmentIndex = "$" // rewrite
      };

      // Write the quorum manifest so that it's available publically ...
      await psvc.Write(wr);

      // Read back the quorum information and return the result ...
      return await this.ReadGroupQuorum();
    }

    /// <summary>
    /// Reads the collection group certificate attachments and builds the group certificate map.
    /// </summary>
    /// <returns>The collection group certificate collection as it is stored in the collection.</returns>
    private async Task<GroupCertificateCollection> ReadGroupCertificates() {

      // Read the membership group certificates ... these are the indexed attachments by the
      // anchor for the collection - colleting ALL the certificates associated with the group.
      // Performing a search here (as we are using collection anchor rather than index) returns
      // all our listed certificates (in no particular order) and we simply sort them out.
      var qr = await new SearchTask(this.Repository, this.RAC).WithContentType(
        this.GroupCertificateAttachmentContentType).WithAnchor(this.Anchor).Start();

      // Now we have the group behind a given anchor ...
      var assertions = qr.Manifests.SelectMany(this.ConvertToGroupCertificate).ToArray();

      // Convert all the assertions to certificate objects and the collection to the output
      // we're expecting to receive from this infrastructure ...
      return new GroupCertificateCollection().WithCertificates(assertions);
    }

    /// <summary>
    /// Publishes the group certificate entry in the collection-publications of the collection.
    /// </summary>
    /// <param name="c">The group certificate entry to be published.</param>
    /// <param name="cpk">The CPK, required to sign the publication.</param>
    private async Task<PublicationResult> PublishCertificate(GroupCertificateEntry c, ICollectionProtectionKey cpk) {

      // Just publish this thing ...
      return await new PublishTask(await this.PopulateCertificateChangeSet(c, cpk),
        this.Repository, this.Actor, this.GroupCertificateAttachmentContentType)
        .WithAccessControl(c.UserName, PublicationPermission.read)
        .WithContextIndex(c.UserName)
        .WithAnchor(this.Anchor).Start();
    } 

    /// <summary>
    /// Every header of the entry is detached, not just the latest one, so all publications of that
    /// member certificate are withdrawn.
    /// </summary>
    private async Task<PublicationResultCollection> ConcealCertificate(GroupCertificateEntry c) {

      // We basically cross referenced the certificate data and marked it up as concealed.
      var xresult = c.AllHeaders.Select(p => PublicationOperations.ConvertPublicationHeaderToResult(p, this.Repository));

      // Pass that to the detach task, to detach all connections from the group
      return await new DetachTask(this.Actor).WithPublications(xresult).Start();
    }

    /// <summary>
    /// Group registration only happens after the certificate publish has succeeded. A failed
    /// publish leaves the group unregistered.
    /// </summary>
    private async Task<PublicationResult> PublishEntry(GroupCertificateEntry c, ICollectionProtectionKey cpk) {
      // Apply the changes that are captured in the group certificate entry, this publishes the
      // admission certificate for the given user.
      var pubresult = await this.PublishCertificate(c, cpk);

      // We need to register the group manually ...
      if (c.IsGroup) {
        await GroupCertificateSupplier.RegisterGroupCertificate(this.Repository, this.Actor,
          c.EncodedCertificate);
      }
      return pubresult;
    }

    private async Task<PublicationResultCollection> ConcealEntry(GroupCertificateEntry c) {
      PublicationResultCollection pubresult = null;
      if (c.IsGroup) {
        Log.Restraint("E4964-03: TODO: apply group membership");
      }
      else {
        pubresult = await this.ConcealCertificate(c);
      }
      return pubresult;
    }

    /// <summary>
    /// certificate.bin is always attached. The key material goes either into cryptogram.bin,
    /// encoded for the member's X.509 certificate, or, for built-in groups, into cpk.bin as the raw
    /// key.
    /// </summary>
    private async Task<ChangeSet> PopulateCertificateChangeSet(GroupCertificateEntry c, ICollectionProtectionKey cpk) {

      // This is where the certificate basically is put into the attachment ...
      var manifest = XmlManifestFactory.Create("GroupMemberAdmission");

      manifest.SetPropertyText("Author", this.Actor.UserName); // who authored the change?
      manifest.SetPropertyText("GroupURI", this.CollectionURI);
      manifest.SetPropertyText("Member", c.UserName);

      // The encoded certificate is written as a binary stream
      var ecert = c.EncodedCertificate;

      // now create the change that needs to be applied to the group
      var csbuilder = new PublicationChangeSetBuilder(manifest)
        .WithContent("certificate.bin", ecert);

      // If this is not a built-in group, then we need to create the encrypted CPK package,
      // now we have the data to create it.
      
      if (!c.IsBuiltInGroup) {

        // The member's security context must resolve. If it does not, this publish fails, and with
        // it the WhenAll in Apply.
        var xcert = (await c.Security).GetX509Certificate2();
        var ecpk = CPK_4536.Encode(cpk, xcert);
        csbuilder.WithContent("cryptogram.bin", ecpk); // must be ENCRYPTED
      }
      else {
        // the certificate has no clue of a group key implementation, so the raw key of the CPK is
        // attached, which requires the CPK to be exportable.
        if (cpk is ISymmetricKeyHandle symkey) {
          // The raw key is readable by whoever gets read access, which PublishCertificate grants
          // to c.UserName.
          csbuilder.WithContent("cpk.bin", symkey.GetKey());
        }
        else {
          // A CPK that is not an ISymmetricKeyHandle cannot be shared with a built-in group.
          throw new NotSupportedException("E4963-09: CPK was not exportable.");
        }
      }

      // Done, create the change-set
      return csbuilder.Result;
    }

    /// <summary>
    /// Both ManifestCache and Actor must be set; otherwise an ArgumentException is thrown before
    /// any status is derived.
    /// </summary>
    private async Task<IGroupMemberStatus> ExtractMemberStatus(GroupCertificateCollection existing) {

      // Verify that we have all that is needed to acquire the security status
      if (this.ManifestCache == null) {
        throw new ArgumentException("E4536-11: manifest cache required.");
      }

      // We pick the actor from the security mapper ...
      if (this.Actor == null) {
        // This check must come before the query below, which dereferences Actor.UserName.
        throw new ArgumentException("E4645-05: group security actor required.");
      }

      // Select the best title holder and check if the title is valid, try Actor, Public, anonymous
      var title = (from ts in new[] { this.Actor.UserName, "public", "anonymous" }
                   from gcc in new[] { existing.TryGetEntry(ts) }.OfType<GroupCertificateEntry>()
                   select gcc).FirstOrDefault();

      // Return the disposition as inquired ...
      return (title != null) ? await title.GetStatus() : 
        new GroupMemberStatus(GroupMemberDisposition.Unavailable, null);
    }

    /// <summary>
    /// WhenAll keeps the results in the same order as gcc.Certificates.
    /// </summary>
    private Task<GroupCertificateStatus[]> ConvertCertificates(GroupCertificateCollection gcc) {
      // Convert all the group certificates in the collection to their status equivalent ...
      return Task.WhenAll(gcc.Certificates.Select(this.ConvertCertificate));
    }

    private async Task<GroupCertificateStatus> ConvertCertificate(GroupCertificateEntry gcentry) {

      // May read everything but no write can take place. compile the resolved status ...
      var data = await gcentry.GetStatus();

      // data.Data must be non-null, because the roles are read from its assertions.
      return new GroupCertificateStatus() {
        UserName = gcentry.UserName,
        PublicationTime = gcentry.PublicationTime,
        Data = data.Data,
        Roles = data.Data.Assertions.Select(a => a.Role).ToArray()
      };
    }

    private IEnumerable<GroupCertificateEntry> ConvertToGroupCertificate(PublicationManifestHeader header) {
      GroupCertificateEntry gce = null;
      try {
        // A header that fails to parse yields nothing, so one broken certificate never stops the
        // rest of the group from loading.
        gce = new GroupCertificateEntry(this, header);
      }
      catch (Exception) {
        // ignored - we cannot include broken group certificate entries but have to
        // continue, that probably requires some kind of later cleanup action ...
      }

      // result must be one or the other - if the certificate is parseable then we've something,
      // otherwise the result is empty ...
      if (gce != null) {
        yield return gce;
      }
      
    }

    private bool IsGroupAdministrator(GroupCertificateEntry certificate) {
      // Relies on SharingRole ordering: Administrator and every role with a greater value count.
      return SharingRole.Administrator <= certificate.Role;
    }

    #endregion
  }
}
