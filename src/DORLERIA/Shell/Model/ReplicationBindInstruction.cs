/*
 * Binds the replication of the collection picked by GetEntry to each listed repository in parallel
 * and prints one publisher status per repository.
 */
namespace DORLERIA.Shell.Model;

using DORLERIA;
using DORLERIA.Collections;
using DORLERIA.Replication.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using Common;
using Common.Collections;

[ CommandName( "replication-bind", "bind" ) ]
class ReplicationBindInstruction : ReplicationInstructionModelAsync
    {
    public ReplicationBindInstruction()
        {
        }
    public static ReplicationBindInstruction Parse( IEnumerable< string > tokens )
        {
        return Parse< ReplicationBindInstruction >( tokens );
        }
    /// <summary>
    /// Always verbose, so binding progress is traced whatever the command line says.
    /// </summary>
    protected override bool IsVerbose()
        {
        return true;
        }
    public override async Task ExecuteAsync( IInstructionContext ic )
        {
        ICollectionManagerEntry entry = GetEntry( ic );
        OrderedSet< IRepositoryLocator > repositories = this.Repositories;

        // Fails before any binding starts when no repository was given.
        if( ! repositories.Any() ) throw new ArgumentException( "E4522-11: no repositories specified." );
        Trace( Verbose, "M4522-10: bind to " + repositories.Count() + " repositories ..." );

        // Binds to all repositories at once; if any bind fails, the exception surfaces and no
        // statuses are printed.
        CollectionPublisherStatus[] status = await Task.WhenAll( repositories.Select( r => entry.Replication.BindToRepositoryAsync( r, null ) ) );

        ic.PrintPublisherStatus( status );
        }
    }
