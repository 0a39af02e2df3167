/*
 * Parses a publish command line into a PublishInstruction and then carries it out against the
 * instruction context's collections. Parse walks the tokens as a small state machine that fills
 * the properties. ExecuteAsync then resolves the author, implies a working directory and
 * collection URI, binds and checks repositories, and checks the working directory against the
 * manifest kind. It then builds and validates a manifest, and Action decides whether that manifest
 * is recalled, queried or published. Publishing also registers the publication at catalog
 * repositories and saves the manifest into the working directory. Inside these steps
 * SetCollectionURI fills CollectionURI only while it is null, so the first source to supply it
 * wins.
 */
namespace DORLERIA.Shell.Model;

using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Exceptions;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;
using Common.Collections;

using global::Serialization.S4450;

using global::Security.Context;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Serialization;

[ CommandName("publish") ]
public class PublishInstruction : InstructionModelAsync
    {
    public PublicationACL AccessControl { get; set; }
    public string Action { get; set; }
    public ISecurityContext AttachmentSigner { get; set; }
    public string Author { get; set; }
    public string CollectionURI { get; set; }
    /// <summary>
    /// Names the step that filled CollectionURI, such as "implicit-conversation" or
    /// "existing-mount", so a later clash warning can say where each value came from.
    /// </summary>
    public string CollectionURIOrigin { get; private set; }
    public string Description { get; set; }
    public string Discriminator { get; set; }
    public string DisplayName { get; set; }
    public bool EnableComments { get; set; }
    public List<string> IncludeFiles { get; set; }
    public List<string> Keywords { get; set; }
    public ManifestKind Kind { get; set; }
    public string LogoURI { get; set; }
    public string MainContentURI { get; set; }
    public PathSpecModel ManifestFile { get; set; }
    /// <summary>
    /// Stays null unless the default publish path ran; conceal and query leave it unset.
    /// </summary>
    public IPublicationManifest ManifestPublished { get; private set; }
    public string MessageIntent { get; set; }
    public string NetworkLocations { get; set; }
    /// <summary>
    /// Get-only and created in the constructor, so it is never null; ExecuteAsync adds the author
    /// as Owner when the author is not already listed.
    /// </summary>
    public SharingGroup Participants { get; }
    /// <summary>
    /// Serves as input to the builder and is overwritten with the builder's identifier after
    /// validation, so callers can read the final identifier afterwards.
    /// </summary>
    public string PublicationIdentifier { get; set; }
    public DateTime PublicationDate { get; set; }
    public List<PublicationReference> References { get; set; }
    /// <summary>
    /// Repositories where the publication is registered after publishing; filled by -rz, by
    /// WithPublishers, or by WithRepository with forcatalog set.
    /// </summary>
    public OrderedSet<IRepositoryLocator> CatalogRepositories { get; }
    /// <summary>
    /// Target repositories for the publication; when empty, GetRepositories falls back to the
    /// context's single default repository.
    /// </summary>
    public OrderedSet<IRepositoryLocator> Repositories { get; }
    public string RevenueAccountURI { get; set; }
    public List<ServiceDescriptor> Services { get; set; }
    public string Version { get; set; }
    public PathSpecModel WorkingDirectory { get; set; }

    /// <summary>
    /// Creates the get-only collections here so Parse and the With methods can add to them without
    /// null checks; IncludeFiles, Keywords and Services stay null until first used.
    /// </summary>
    public PublishInstruction()
        {
        Participants = new SharingGroup();
        References = new List< PublicationReference >();
        CatalogRepositories = new OrderedSet< IRepositoryLocator >();
        Repositories = new OrderedSet< IRepositoryLocator >();
        }

    /// <summary>
    /// The forcatalog flag picks the target set: false adds to Repositories for publishing, true
    /// adds to CatalogRepositories for registration.
    /// </summary>
    public PublishInstruction WithRepository( IRepositoryLocator repository, bool forcatalog = false )
        {
        if( ! forcatalog )
            {
            Repositories.Add( repository );
            }
        else
            {
            CatalogRepositories.Add( repository );
            }

        return this;
        }
    /// <summary>
    /// A null sequence is tolerated and leaves both sets unchanged.
    /// </summary>
    public PublishInstruction WithRepositories( IEnumerable< IRepositoryLocator > repositories, bool forcatalog = false )
        {
        if( repositories != null )
            {
            foreach( IRepositoryLocator repository in repositories ) WithRepository( repository, forcatalog );
            }

        return this;
        }
    /// <summary>
    /// A null uri, or one that yields no locator, is skipped silently, so a bad -r or -rz value
    /// adds nothing rather than failing here.
    /// </summary>
    public PublishInstruction WithRepository( string uri, bool forcatalog = false )
        {
        if( uri != null )
            {
            IRepositoryLocator loc = RM.GetRepositoryLocator( uri );
            if( loc != null ) WithRepository( loc, forcatalog );
            }

        return this;
        }
    /// <summary>
    /// Creates IncludeFiles on first use, so the list exists only once a file has been added.
    /// </summary>
    public PublishInstruction WithIncludeFile( string filename )
        {
        IncludeFiles = IncludeFiles ?? new List< string >();
        IncludeFiles.Add( filename );
        return this;
        }
    /// <summary>
    /// Each uri goes through RepositoryManager.Lookup and the result is added to
    /// CatalogRepositories; a null list changes nothing.
    /// </summary>
    public PublishInstruction WithPublishers( IEnumerable< string > urilist )
        {
        if( urilist != null )
            {
            foreach( string uri in urilist ) CatalogRepositories.Add( RepositoryManager.Lookup( uri ) );
            }

        return this;
        }
    /// <summary>
    /// State 1 reads options and positional tokens, and an option that takes a value moves to a
    /// state that consumes exactly the next token and returns to state 1. For example, "-d", "Hi",
    /// "-p", "bob", "work" sets DisplayName to "Hi", adds bob as Contributor, and sets
    /// WorkingDirectory to "work". A value option given as the last token is dropped, because the
    /// loop ends while still waiting for its value.
    /// </summary>
    public static PublishInstruction Parse( IEnumerable< string > tokens )
        {
        int state = 1;
        // Once -m or -l sets this, it stays true for every later PathSpecModel built from a token,
        // including the positional working directory.
        bool pathMode = false;
        PublishInstruction instruction;
        // Remembers the role chosen by -p, -pa, -pr or -po until state 12 consumes the participant
        // name.
        SharingRole participantRole = SharingRole.Contributor;
        PublicationPermission accessperm = PublicationPermission.read;
        string servicekind = null;
        // Tells state 2 whether its token is the logo URI (-il) or an include file (-i, -l).
        bool logoSelector = false;

        instruction = new PublishInstruction();

        foreach( string token in tokens )
            {
            if( state == 1 )
                {
                if( token.StartsWith( "-" ) )
                    {
                    switch( token )
                        {
                        case "-a":
                            state = 10;
                            continue;
                        case "-t":
                            state = 5;
                            continue;
                        case "-tz":
                            // Unlike the other options this consumes no value; without it
                            // PublicationDate keeps the default DateTime value.
                            instruction.PublicationDate = DateTime.UtcNow;
                            continue;
                        case "-d":
                            state = 3;
                            continue;
                        case "-dd":
                            state = 9;
                            continue;
                        case "-i":
                            logoSelector = false;
                            state = 2;
                            continue;
                        case "-il":
                            logoSelector = true;
                            state = 2;
                            continue;
                        case "-m":
                            // Also marks the manifest path for PathSpecModel's path mode, and the
                            // flag carries over to later path tokens.
                            pathMode = true;
                            state = 6;
                            continue;
                        case "-l":
                            // Reuses state 2, so -l adds an include file exactly like -i but also
                            // switches on path mode.
                            pathMode = true;
                            state = 2;
                            continue;
                        case "-k":
                            state = 7;
                            continue;
                        case "-z":
                            instruction.Action = "conceal";
                            continue;
                        case "-q":
                            instruction.Action = "query";
                            continue;
                        case "-u":
                            instruction.Kind = ManifestKind.UserManifest;
                            continue;
                        case "-r":
                            state = 4;
                            continue;
                        case "-rr":
                            instruction.Kind = ManifestKind.RepositoryManifest;
                            continue;
                        case "-rz":
                        case "--register-at-repository":
                            state = 16;
                            continue;
                        case "-p":
                            participantRole = SharingRole.Contributor;
                            state = 12;
                            continue;
                        case "-pa":
                            participantRole = SharingRole.Administrator;
                            state = 12;
                            continue;
                        case "-pr":
                            participantRole = SharingRole.Reader;
                            state = 12;
                            continue;
                        case "-po":
                            participantRole = SharingRole.Owner;
                            state = 12;
                            continue;
                        case "-g" :
                        case "-gr":
                            accessperm = PublicationPermission.read;
                            state = 8;
                            continue;
                        case "-gw":
                            accessperm = PublicationPermission.write;
                            state = 8;
                            continue;
                        case "-s":
                            state = 13;
                            continue;
                        case "-v":
                            instruction.Verbose = true;
                            continue;
                        case "--version":
                            state = 11;
                            continue;
                        case "--pubid":
                            state = 17;
                            continue;
                        default:
                            // Any dash-prefixed token not listed here aborts parsing with this
                            // error.
                            throw new ArgumentException( "E4504-19: publish option " + token.Quote() + " was not supported." );
                        }
                    }

                // A token without a leading dash becomes the working directory; when several are
                // given, the last one wins.
                instruction.WorkingDirectory = new PathSpecModel( token, pathMode );
                }
            else if( state == 2 )
                {
                // Creates the list even when the token is a logo URI, so any -i or -il leaves
                // IncludeFiles non-null.
                instruction.IncludeFiles = instruction.IncludeFiles ?? new List< string >();

                if( logoSelector )
                    {
                    instruction.LogoURI = token;
                    }
                else
                    {
                    instruction.IncludeFiles.Add( token );
                    }

                state = 1;
                }
            else if( state == 3 )
                {
                instruction.DisplayName = token;
                state = 1;
                }
            else if( state == 4 )
                {
                // Goes through the string overload, so an unresolvable repository uri is ignored,
                // not reported.
                instruction.WithRepository( token );
                state = 1;
                }
            else if( state == 5 )
                {
                ManifestKind kind;
                // Uses the enum TryParse, so an unknown kind name fails here with E4954-08 and
                // does not fall back to a default.
                if( ManifestKind.TryParse( token, out kind ) )
                    {
                    instruction.Kind = kind;
                    }
                else
                    {
                    throw new ArgumentException( "E4954-08: manifest kind argument was not accepted." );
                    }

                state = 1;
                }
            else if( state == 6 )
                {
                instruction.ManifestFile = new PathSpecModel( token, pathMode );
                state = 1;
                }
            else if( state == 7 )
                {
                instruction.Keywords = instruction.Keywords ?? new List< string >();
                instruction.Keywords.Add( token );
                state = 1;
                }
            else if( state == 8 )
                {
                instruction.AccessControl = instruction.AccessControl ?? new PublicationACL();
                // Each -g, -gr or -gw adds one entry to the same ACL, with the permission chosen
                // by the option that came before the value.
                instruction.AccessControl.WithEntry( token, accessperm );
                state = 1;
                }
            else if( state == 9 )
                {
                instruction.Description = token;
                state = 1;
                }
            else if( state == 10 )
                {
                instruction.Author = token;
                state = 1;
                }
            else if( state == 11 )
                {
                instruction.Version = token;
                state = 1;
                }
            else if( state == 12 )
                {
                instruction.Participants.WithParticipant( token, participantRole );
                state = 1;
                }
            else if( state == 13 )
                {
                instruction.Services = instruction.Services ?? new List<ServiceDescriptor>();
                // An -s value becomes a service with only ServiceKind set and no Location.
                instruction.Services.Add( new ServiceDescriptor { ServiceKind = token } );
                state = 1;
                }
            else if( state == 14 )
                {
                servicekind = token;
                state = 15;
                }
            else if( state == 15 )
                {
                instruction.Services = instruction.Services ?? new List<ServiceDescriptor>();
                instruction.Services.Add( new ServiceDescriptor { ServiceKind = servicekind, Location = token } );
                state = 1;
                }
            else if( state == 16 )
                {
                // The -rz value goes to CatalogRepositories, so it controls where the publication
                // is registered, not where it is stored.
                instruction.WithRepository( token, true );
                state = 1;
                }
            else if( state == 17 )
                {
                instruction.PublicationIdentifier = token;
                state = 1;
                }
            }

        return instruction;
        }
    /// <summary>
    /// The order of steps matters. ImplyWorkingDirectory must run before TryAnalyseWorkingDirectory
    /// so that an implied path gets analysed, and ApplyWorkingDirectory may set CollectionURI
    /// before WithCollectionURI reads it. Repository write access is checked before anything is
    /// published.
    /// </summary>
    public override async Task ExecuteAsync( IInstructionContext ic )
        {
        bool haveWorkingDirectory = false;
        ISecurityContext  author = EnsureAuthor( ic );

        // Makes sure the publishing user always appears in the sharing group, as Owner, unless
        // some role was given for that user on the command line.
        if( Participants.GetParticipant( author.UserName ) == null ) Participants.WithParticipant( author.UserName, SharingRole.Owner );

        await ImplyWorkingDirectory( ic );

        DORLERIAManifestBuilder mbuilder = CreateManifestBuilder( ic, author );

        await ApplyRepositoryBindings( ic, mbuilder );

        haveWorkingDirectory = TryAnalyseWorkingDirectory( ic, mbuilder );

        switch( Kind )
            {
            case ManifestKind.UserManifest:
                // User and repository manifests are checked to have no working directory;
                // conversations, frames and messages accept either; SharedFolder, GroupManifest
                // and any kind not listed are checked to have one.
                Check(  ! haveWorkingDirectory, "E4950-02: working directory not supported." );
                // A user manifest takes its content from the contacts/<username> directory of the
                // "@" collection when that directory exists; otherwise the builder keeps no
                // projector or working directory from this step.
                ICollectionManagerEntry entry = ic.Collections.OpenCollection( new string[] { "@" } );
                if( entry != null && entry.FS.IO.Exists( "contacts/" + author.UserName ) )
                    {
                    mbuilder.Projector = entry.FS;
                    mbuilder.WorkingDirectory = "contacts/" + author.UserName;
                    Trace( Verbose, "M4514-11: using existing contact directory." );
                    }
                else 
                    {
                    Warning( Verbose, "M4515-12: contact directory not available." );
                    }
                break;
            case ManifestKind.RepositoryManifest:
                Check( ! haveWorkingDirectory, "E4950-02: working directory not supported." );
                // Only repository manifests carry the NetworkLocations string into the builder.
                mbuilder.NetworkLocations = NetworkLocations;
                break;
            case ManifestKind.ChatConversation:
            case ManifestKind.PublicationFrame:
            case ManifestKind.Message:
                break;
            case ManifestKind.SharedFolder:
            case ManifestKind.GroupManifest:
            default:
                Check( haveWorkingDirectory, "E4507-06: working directory required." );
                break;
            }

        // Runs after the working directory steps, so it sees any CollectionURI implied from a
        // conversation, a frame or an existing mount.
        mbuilder.WithCollectionURI( CollectionURI );
        mbuilder.WithServices( Services );
        mbuilder.WithIncludeFiles( IncludeFiles, DORLERIA.Manifest.Builder.IncludeDisposition.Attachment );
        // Replaces the builder's references only when the list is non-null; the constructor
        // creates it, so it is null only if a caller set it so.
        if( References != null ) mbuilder.References = References;

        mbuilder.Validate();

        Trace( Verbose, "M4507-07: DORLERIA instruction PUBLISH:"
             , mbuilder.ManifestToPublish.ToDebugString()
             , mbuilder.ChangeSet.ToDebugString()
             , new { Kind, WD = mbuilder.WorkingDirectory, CType = mbuilder.ContentType, Repos = mbuilder.Repositories.ToList() }.ToDebugString()
             );

        // Copies back the identifier the builder settled on, so callers of this instruction can
        // read it even for conceal or query.
        PublicationIdentifier = mbuilder.PublicationIdentifier;

        // Action is "conceal" for -z and "query" for -q; null or any other value publishes.
        if( Action == "conceal" )
            {
            ic.Print( "M4513-18: concealing " + mbuilder.Kind.ToString().Quote() + " ...", LogSeverity.unspecified );

            await DORLERIAPublisher.Recall( mbuilder, resolver: null );
            }
        else if( Action == "query" )
            {
            PublicationResult[] result = await DORLERIAPublisher.Query( mbuilder, resolver: null );

            ic.PrintPublicationResults( result );
            }
        else
            {
            await PublishWork( ic, mbuilder );
            ManifestPublished = mbuilder.ManifestToPublish;
            }
        }
    /// <summary>
    /// Only fills a missing CollectionURI, and only for conversations and frames. A conversation
    /// URI is built from Discriminator and the participants' user names. A publication frame gets a
    /// freshly created URI, and every other kind leaves CollectionURI null.
    /// </summary>
    private void ImplyCollectionURI()
        {
        if( CollectionURI == null )
            {
            string argument;

            switch( Kind )
                {
                case ManifestKind.ChatConversation:
                    argument = PublicationOperations.BuildConversationURI( Discriminator, Participants.Participants.Select( p => p.UserName ) );
                    SetCollectionURI( argument: argument, "implicit-conversation" );
                    break;
                case ManifestKind.PublicationFrame:
                    argument = PublicationOperations.CreateCollectionURI();
                    SetCollectionURI( argument: argument, "implicit-publication" );
                    break;
                }
            }
        }
    /// <summary>
    /// The first value wins. A later, different value only raises a warning naming both origins,
    /// and an equal value is ignored silently. Equals on strings compares ordinally, so URIs that
    /// differ only in case count as a clash.
    /// </summary>
    private void SetCollectionURI( string argument, string origin )
        {
        if( CollectionURI == null )
            {
            CollectionURI = argument;
            CollectionURIOrigin = origin;
            Trace( Verbose, "M4950-07: using collection-uri " + argument.Quote() + " from [" + origin + "]." );
            }
        else if( ! CollectionURI.Equals( argument ) )
            {
            Warning( true, "W5138-04: found collection-uri clash between " + CollectionURI + " from " + CollectionURIOrigin + " and " + argument + " from " + origin + "; ignored latter." );
            }
        }
    /// <summary>
    /// Asks the repository monitor about every repository in parallel, keeps those whose status is
    /// not writable, and throws one exception listing all of their locations, so no publishing
    /// starts when any target is read-only.
    /// </summary>
    private async Task CheckRepositoryAccess( IInstructionContext ic, IRepositoryLocator[] repositories )
        {
        IRepositoryMonitor repmon = ic.Collections.Repositories;
        IEnumerable< RepositoryMonitorStatus > unwritable = ( await Task.WhenAll( repositories.Select( r => repmon.GetMonitorStatus( r, security: null, nocache: false ) ) ) ).Where( m => ! IsRepositoryWritable( m ) );

        if( unwritable.Any() ) throw new RepositoryAccessException( "E4951-13: repository write access denied: " + unwritable.Select( r => r.Location ).ToSeparatorList() );
        }
    /// <summary>
    /// A null Session makes the switch value null, which matches no case, so a repository with no
    /// session counts as not writable; only the exact strings "Write" and "Owner" count as
    /// writable.
    /// </summary>
    private bool IsRepositoryWritable( RepositoryMonitorStatus status )
        {
        bool accessible = false;
        switch( status.Session?.GeneralAccess )
            {
            case "Write":
            case "Owner":
                accessible = true;
                break;
            }

        return accessible;
        }
    /// <summary>
    /// Without a working directory, conversations and frames get a mount path derived from the
    /// implied CollectionURI, and the collection is mounted there with CreateIf when nothing exists
    /// at that path. With a working directory, the mount containing it supplies CollectionURI. The
    /// exception is a path below the mount root: user manifests and messages return early without a
    /// URI, and every other kind is rejected.
    /// </summary>
    private async Task ImplyWorkingDirectory( IInstructionContext ic )
        {
        string placement = null;
        if( WorkingDirectory == null )
            {
            ImplyCollectionURI();

            switch( Kind )
                {
                case ManifestKind.ChatConversation:
                    // Conversations pass ManifestKind.Unspecified for the mount path while frames
                    // pass their own kind, so the two kinds can end up at different paths for the
                    // same URI.
                    placement = PublicationOperations.BuildConversationMountPath( CollectionURI, ManifestKind.Unspecified );
                    break;
                case ManifestKind.PublicationFrame:
                    placement = PublicationOperations.BuildConversationMountPath( CollectionURI, Kind );
                    break;
                }

            if( placement != null )
                {
                WorkingDirectory = new PathSpecModel( placement, false );
                if( ! ic.Collections.Exists( WorkingDirectory.Segments ) )
                    {
                    // Need to create a collection to place for this conversation ...
                    Trace( true, "M4950-08: use [CollectionMountInstruction] for " + WorkingDirectory.PathString + " -> " + CollectionURI + " ..." );
                    // Mounts with CreateIf set, so the collection for the implied URI is created
                    // when it does not exist yet, and the later working directory analysis then
                    // finds it.
                    CollectionMountInstruction mi = new CollectionMountInstruction();
                    {
                    mi.CollectionURI = CollectionURI;
                    mi.MountPath = WorkingDirectory.PathString;
                    mi.CreateIf = true;
                    }

                    Trace( Verbose, "M5107-11: collection " + CollectionURI.Quote() + " creating in " + WorkingDirectory.PathString.Quote() + " ..." );
                    await mi.ExecuteAsync( ic );
                    }
                }
            }
        else
            {
            ICollectionManagerEntry entry = ic.Collections.OpenCollection( WorkingDirectory.Segments, true );
            if( entry != null )
                {
                // Checks whether the path goes deeper than the mount's presentation path. For
                // example, segments [a, b, c] under a mount at [a, b] leave one extra segment, c,
                // so it is a subdirectory.
                if( WorkingDirectory.Segments.Skip( entry.PresentationPath.Length ).Any() )
                    {
                    switch( Kind )
                        {
                        case ManifestKind.UserManifest: 
                        case ManifestKind.Message:
                            return;
                        default:
                            throw new NotSupportedException( "E5138-05: cannot publish " + Kind.ToString() + " in collection subdirectory." );
                        }
                    }
                // Reached only when the working directory is the mount root itself.
                SetCollectionURI( argument: entry.CollectionURI, origin: "existing-mount" );
                }
            }
        }
    private bool TryAnalyseWorkingDirectory( IInstructionContext ic, DORLERIAManifestBuilder mbuilder )
        {
        bool r = false;

        if( WorkingDirectory != null )
            {
            // Only non-local working directories can be published; a local path aborts before the
            // builder gets any projector.
            if( WorkingDirectory.IsLocal ) throw new NotSupportedException( "E4522-11: local publication not supported." );

            ApplyWorkingDirectory( ic, mbuilder );

            r = true;
            }

        return r;
        }
    private DORLERIAManifestBuilder CreateManifestBuilder( IInstructionContext ic, ISecurityContext author )
        {
        DORLERIAManifestBuilder mbuilder = new DORLERIAManifestBuilder().WithWorkspace( ic.Collections );
        {
        mbuilder.Author = author;
        mbuilder.Kind = this.Kind;
        mbuilder.PublicationDate = PublicationDate;
        mbuilder.MessageIntent = MessageIntent;
        mbuilder.Sharing = this.Participants;
        mbuilder.DisplayName = DisplayName;
        mbuilder.Description = Description;
        mbuilder.EnableComments = EnableComments;
        mbuilder.PublicationIdentifier = PublicationIdentifier;
        mbuilder.AddKeywords( this.Keywords, false );

        // Compares references, so Owner is recorded whenever a separate signer object is supplied,
        // even one for the same user.
        if( AttachmentSigner != null && AttachmentSigner != author ) mbuilder.SetPropertyText( "Owner", AttachmentSigner.UserName );
        if( Version != null ) mbuilder.SetPropertyText( "Version", Version );
        if( LogoURI != null ) mbuilder.WithLogoURI( LogoURI );
        if( MainContentURI != null ) mbuilder.WithMainContentURI( MainContentURI );
        if( RevenueAccountURI != null ) mbuilder.SetPropertyText( "RevenueAccountURI", RevenueAccountURI );
        }

        return mbuilder;
        }

    private async Task ApplyRepositoryBindings( IInstructionContext ic, DORLERIAManifestBuilder mbuilder )
        {
        IRepositoryLocator[] repositories = await EnsureRepositories( ic );
        
        mbuilder.WithRepositories( repositories );

        // With no catalog repositories given, the publishers are the default repository, if
        // there is one.
        IEnumerable< IRepositoryLocator > publishers = ic.GetRepositories( this.CatalogRepositories );
        mbuilder.WithPublishers( publishers );
        }
    /// <summary>
    /// Publishing happens only when the builder says it is required; saving the manifest is decided
    /// independently, so a manifest can be captured even when nothing was published.
    /// </summary>
    private async Task PublishWork( IInstructionContext ic, DORLERIAManifestBuilder mbuilder )
        {
        if( mbuilder.IsPublicationRequired )
            {
            if( Verbose ) ic.Print( "M4504-21: publishing " + mbuilder.Kind.ToString().Quote() + " ...", LogSeverity.unspecified );

            ICertificateResolver attidres = new DORLERIACertificateResolver( ic.Collections );
            // Captured before publishing so the same identifier is used to invalidate the trust
            // cache afterwards.
            string pubid = mbuilder.PublicationIdentifier;
            // The publication manager is optional; when the service is missing, man stays null and
            // is passed as such.
            ic.Collections.TryGetService( out IPublicationManager man );
            PublicationResultCollection result = await DORLERIAPublisher.Publish( mbuilder, attidres, ic.Collections.ManifestCache, this.AttachmentSigner, man );

            if( Verbose ) ic.PrintPublicationResults( result );

            // Invalidate caches ...
            ic.Collections.Trust.Invalidate( pubid );

            // Runs only after a publish call that did not throw, so catalogs never get a
            // registration for a failed publish.
            await RegisterPublications( mbuilder, result );
            }

        if( mbuilder.CanManifestBeSaved )
            {
            if( Verbose ) ic.Print( "M4514-09: capturing manifest ...", LogSeverity.unspecified );

            Trace( Verbose, "M4532-16: DORLERIA capture MANIFEST " + mbuilder.Kind.ToString() + " to " + mbuilder.WorkingDirectory.Quote() + ":", mbuilder.ManifestToCapture.ToDebugString() );

            if( mbuilder.Save() )
                {
                // pass
                }
            }
        else
            {
            Warning( Verbose, "W4514-05: manifest was not captured." );
            }
        }
    /// <summary>
    /// Explicit repositories win. Otherwise the context's default repository is used alone, and
    /// with neither a RepositoryMissingException is thrown.
    /// </summary>
    private IEnumerable< IRepositoryLocator > GetRepositories( IInstructionContext ic )
        {
        IEnumerable< IRepositoryLocator > repositories;

        if( this.Repositories?.Any() == true )
            {
            repositories = this.Repositories;
            }
        else
            {
            IRepositoryLocator loc = ic.GetRepository();
            if( loc != null ) repositories = new IRepositoryLocator[]{ loc };
            else throw new RepositoryMissingException( "E4515-09: repository required." );
            }

        return repositories;
        }
    private void ApplyWorkingDirectory( IInstructionContext ic, DORLERIAManifestBuilder mbuilder )
        {
        // The path must resolve to a mounted collection entry whose stats are user-visible;
        // otherwise it is treated as not found.
        Change stats = ic.Collections.GetStats( out ICollectionManagerEntry entry, WorkingDirectory.Segments );
        if( entry != null && stats != null && stats.IsUserVisible() )
            {
            mbuilder.Projector = entry.FS;
            // Builds the working directory relative to the collection root. For example, [docs,
            // proj, sub] under a mount at [docs, proj] gives [sub], and a path equal to the mount
            // gives an empty array.
            string[] wd = WorkingDirectory.Segments.Skip( entry.PresentationPath.Length ).ToArray();
            mbuilder.WorkingDirectory = wd.ToPath();

            // Only the collection root supplies CollectionURI; this matches the "existing-mount"
            // value set earlier, so no clash warning is raised.
            if( wd.Length == 0 ) SetCollectionURI( argument: entry.CollectionURI, origin: "existing-directory" );
            }
        else
            {
            throw new FileNotFoundException( "E4522-12: object " + WorkingDirectory.Segments.ToRootedPath().Quote() + " was not found or cannot be published." );
            }
        }
    /// <summary>
    /// Uses the explicit CatalogRepositories only; when that set is empty, no registration happens.
    /// The registrations run in parallel, and the first failure propagates out of the await.
    /// </summary>
    private async Task RegisterPublications( DORLERIAManifestBuilder mbuilder, PublicationResultCollection result )
        {
        IEnumerable< IRepositoryLocator > publishers = this.CatalogRepositories;

        if( publishers != null && publishers.Any() )
            {
            Trace( true, "R4981-11: register at publisher(s):", publishers.Select( p => p.Location ).ToSeparatorList( "\n" ) );
            await Task.WhenAll( publishers.Select( r => RegisterPublication( mbuilder, r ) ) );
            // Records the catalog repositories on the builder after every registration has
            // succeeded.
            mbuilder.WithPublishers( publishers );
            }
        }
    /// <summary>
    /// Sends one serialized PublisherRequest to the repository's service with action "register".
    /// The request carries the identifier, the target repository locations, the date, the kind name
    /// and the author's end certificate bytes. A non-null ErrorMessage in the reply becomes a
    /// PublicationRegistrationException naming the publication and the repository.
    /// </summary>
    private async Task RegisterPublication( DORLERIAManifestBuilder mbuilder, IRepositoryLocator repo )
        {
        ICUBEBinarySerializer ser = DRATAVELFactory.GetSerializer();

        repo.GetRepositoryService( out IBRIRORIOClient cl, mbuilder.Author );

        PublisherRequest pr = new PublisherRequest();
        {
        pr.PublicationIdentifier = mbuilder.PublicationIdentifier;
        pr.Repositories = mbuilder.Repositories.Select( r => r.Location ).ToList();
        pr.PublicationDate = mbuilder.PublicationDate;
        pr.ManifestKind = mbuilder.Kind.ToString();
        pr.EncodedCertificate = mbuilder.Author.EndCertificate.RawData;
        }

        ManifestResponse mresponse = await cl.Manifest( new ManifestRequest
            {
            ContentType = "cube/people-4981",
            Content = ser.SerializeToArray( pr ),
            Action = "register"
            });

        string error = ser.DeserializeFromBuffer< PublisherResponse >( mresponse.Content ).ErrorMessage;
        if( error != null )
            {
            Exception x = new ApplicationException( "E5154-05: CUBE publication catalog registration failed, host errors may follow." );
            // Parses the host's error text into the inner exception chain, so the thrown exception
            // carries the host's own messages.
            x = x.ParseSummaryErrorMessage( error, typeof( ManifestRegistrationException ) );
            throw new PublicationRegistrationException( "E5030-03: CUBE publication " + mbuilder.PublicationIdentifier.Quote() + " at " + repo.Location.Quote() + " failed.", x );
            }
        }
    /// <summary>
    /// Resolves the target repositories, then checks write access to all of them before any
    /// manifest is built or sent.
    /// </summary>
    private async Task< IRepositoryLocator[] > EnsureRepositories( IInstructionContext ic )
        {
        IRepositoryLocator[] repositories = GetRepositories( ic ).ToArray();
        if( ! repositories.Any() ) throw new ArgumentException( "E4951-12: repository required." );

        await CheckRepositoryAccess( ic, repositories );

        return repositories;
        }
    private ISecurityContext EnsureAuthor( IInstructionContext ic )
        {
        // Author may be null here; the context decides which identity that maps to, and a null
        // result stops the command.
        ISecurityContext author = ic.GetSecurity( Author );
        if( author == null ) throw new ArgumentException( "E4515-20: publication author required." );

        return author;
        }
    }
