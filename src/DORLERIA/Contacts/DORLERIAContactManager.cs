/*
 * Keeps an in-memory map from user names to credentials loaded from manifest entries. Add loads a
 * certificate from the entry, makes it that user's current credential and, when store is true,
 * writes the manifest's elements through the collection manager under ContainerPath followed by
 * the user name. Lookup returns the current credential reference for a user, or null when the user
 * has never been added. The map is only filled by Add and is not read back from storage.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Common;
using Security.Context;

using DORLERIA.Changes;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Manifest;
using DORLERIA.Interfaces;
using DORLERIA.Security;

using static DORLERIA.Extensions.ChangeExtensions;

namespace DORLERIA.Contacts
{
  internal class DORLERIAContactManager : Common.Stateful.StatefulObject, IContactManager
  {
    public ICollectionManager Collections { get; }
    public string[] ContainerPath { get; }

    private readonly Dictionary<string, ContactEntry> _contacts;

    public DORLERIAContactManager(ICollectionManager collections, params string[] path)
    {
      Collections = collections;
      // An empty path defaults to the container "@/contacts".
      ContainerPath = path.Length == 0 ? new string[] { "@", "contacts" } : path;
      _contacts = new Dictionary<string, ContactEntry>();
    }
    protected bool ShowTracking => Verbose || ClassTrace.IsTraceEnabled(typeof(DORLERIAContactTrackingTraceFlag));
    protected bool Verbose => ClassTrace.IsTraceEnabled(typeof(DORLERIAContactManager));

    private void ReportModified(ContactEntry centry)
    {
      Trace(ShowTracking, "M4998-04: user {0} contact-entry modified.", centry.UserName.Quote());
    }

    public async Task<ISecurityContext> Add(IManifestEntry mentry, bool store = true)
    {
      var d = await DORLERIACertificateLoader.LoadCertificate(Collections, mentry);
      // The entry is created if missing, so every successful load leaves an entry for the
      // certificate's user name.
      var centry = GetEntry(d.UserName, true);
      centry.Add(mentry, d);
      if (store)
      {
        var u = ChangeSetFactory.CreateChangeSet();
        // The user name is prepended first and the container path second, giving elements under
        // container/user, for example "@/contacts/<user>/...".
        u = u.WithElements(mentry.Self.Elements).PrependPath(PathBuilder.Parse(d.UserName), Template.invalid).PrependPath(ContainerPath, Template.invalid);
        u = Collections.Write(u);
        Trace(Verbose, "M4497-05: CHAT contact to {0}:", ContainerPath.ToRootedPath().Quote(), u.ToDebugString());
      }
      return d;
    }

    public IContactReference Lookup(string username)
    {
      IContactReference rc = null;
      var entry = GetEntry(username, false);
      if (entry != null)
        rc = entry.Contact;
      return rc;
    }

    private ContactEntry GetEntry(string username, bool createif)
    {
      ContactEntry rc;
      // Lookup and creation share one lock, so concurrent Adds for the same user get a single
      // ContactEntry.
      lock (_contacts)
      {
        if ((!_contacts.TryGetValue(username, out rc))
        && createif)
        {
          rc = new ContactEntry(this, username);
          _contacts.Add(username, rc);
        }
      }
      return rc;
    }

    private class CredentialEntry : IContactReference
    {
      public IManifestEntry ManifestEntry { get; }
      public ISecurityContext Credential { get; }
      public CredentialEntry(IManifestEntry mentry, ISecurityContext security)
      {
        ManifestEntry = mentry;
        this.Credential = security;
      }
    }

    private class ContactEntry
    {
      private readonly Common.Collections.OrderedSet<CredentialEntry> _credentials;
      public DORLERIAContactManager Parent { get; }
      public string UserName { get; }
      public CredentialEntry Current { get; private set; }
      public ISecurityContext Credential => Current?.Credential;
      public IContactReference Contact => Current;
      public ContactEntry(DORLERIAContactManager parent, string username)
      {
        Parent = parent;
        UserName = username;
        _credentials = new Common.Collections.OrderedSet<CredentialEntry>();
      }

      /// <summary>
      /// Add a credential entry and make it the current one in the set.
      /// </summary>
      /// <param name="mentry">Manifest entry holding the credential.</param>
      /// <param name="security">Credential to be added.</param>
      /// <returns>Always true.</returns>
      public bool Add(IManifestEntry mentry, ISecurityContext security)
      {
        var rc = true;
        var centry = new CredentialEntry(mentry, security);
        lock (_credentials)
        {
          // Every credential is kept in the ordered set, but the most recently added one always
          // becomes Current, even if it is older.
          _credentials.Add(centry);
          Current = centry;
        }
        // rc is never false here, so each Add ends with a modification trace.
        if (rc)
          Parent.ReportModified(this);
        return rc;
      }
    }
  }
}
