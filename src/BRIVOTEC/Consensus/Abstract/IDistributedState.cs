using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;

namespace BRIVOTEC.Consensus.Abstract
{ 
    /// <summary>
    /// Abstract public interface for access to state of the distributed set
    /// </summary>
    public interface IDistributedState
    {
        /// <summary>
        /// Point in time after which IsExpired is expected to report true for this state.
        /// </summary>
        DateTime Expires { get; }

        /// <summary>
        /// Indicates whether this state has expired (true) or not
        /// </summary>
        bool IsExpired { get; }

        /// <summary>
        /// Gets the consensus key that was used to initialize this instance of the consensus state
        /// </summary>
        /// <remarks>The key contains the set name and key ID</remarks>
        ConsensusKey Key { get; }

        /// <summary>
        /// Gets the last date and time stamp of some segment content being changed, but not commited with a master list
        /// </summary>
        /// <remarks>This is also the LMA</remarks>
        DateTime LastModifiedAttachment { get;  }

        /// <summary>
        /// Gets the latest date and time stamp as computed locally, of any segment change or commit being made
        /// </summary>
        /// <remarks>This can be mapped to one of LMA or LMM, whichever is later</remarks>
        DateTime LastModifiedLocal { get;}

        /// <summary>
        /// Gets the date and time stamp of the last committed modification (of the master list)
        /// </summary>
        /// <remarks>This is also LMM</remarks>
        DateTime LastModifiedMaster { get;}

        /// <summary>
        /// Gets the last score of this congregation state as computd by the local node
        /// </summary>
        double LocalScore { get; }

        /// <summary>
        /// Gets the master list that is associated with this state
        /// </summary>
        /// <remarks>The master list may not be instantiated until the master list is actually captured for the associated set name and key</remarks>
        MasterList MasterList { get; }

        /// <summary>
        /// Gets the master list that was already present before the most recent commit
        /// </summary>
        /// <remarks>This is used compared with the master list that was captured in the most recent commit, and upon where the committed changes are applied</remarks>
        MasterList MasterListExisting { get; }

        /// <summary>
        /// Gets the ConsensusNode instance associated with this consensus state
        /// </summary>
        IConsensusNode Node { get; }

        /// <summary>
        /// Gets the reports collection of observable conditions between all known members of the congregation
        /// </summary>
        ReportCollection Reports { get; }

        /// <summary>
        /// Gets the array of routing vectors that were collected from a congregation with this state instance
        /// </summary>
        /// <remarks>The routing information is transposed during update so multiple congregations that report approximately the same amount of changes are able to merge into a larger set.</remarks>
        RoutingRecord[] Routing { get; }

        /// <summary>
        /// Gets the value of the member's (self) current congregation state
        /// </summary>
        CongregationState State { get; }

        /// <summary>
        /// Gets the array of CongregationTokens that was (last) sent to the known members
        /// </summary>
        /// <remarks>Used when packaging messages and local scoring</remarks>
        CongregationToken[] Tokens { get; }

        /// <summary>
        /// Gets the array of nework addresses that are 'waiting' or are leaving the congregation
        /// </summary>
        NetworkAddress[] Waiters { get; }
        
        /// <summary>
        /// Acquire and Release bracket work on this state; Release hands back the messages produced
        /// while it was held, for the caller to dispatch.
        /// </summary>
        void Acquire();

        /// <summary>
        /// Receives an insert message from (presumably) the client that has the authority to seek the insertion of segment content in the distributed set, if the insert operation turns out to be able to be done
        /// </summary>
        void ReceiveInsert(Messages.InsertRequest insert);

        /// <summary>
        /// Handles a congregate message from another member, which may change Tokens, Routing and
        /// State.
        /// </summary>
        void ReceiveCongregate(Messages.CongregateMessage congregate);

        /// <summary>
        /// Handles a master message carrying a master list; the list held before it is what
        /// MasterListExisting exposes.
        /// </summary>
        void ReceiveMaster(Messages.MasterMessage master);

        /// <summary>
        /// Adds a report of an observed condition between members to Reports.
        /// </summary>
        void ReceiveReport(Report report);

        /// <summary>
        /// Returns the outgoing messages collected since Acquire; the caller owns sending them.
        /// </summary>
        List<BRIVOTEC.Network.Message> Release();

        /// <summary>
        /// Checks that a specific address (of another member) is known in congregation and that it has not previously disconnected from the congregation during the current insertion cycle
        /// </summary>
        /// <returns>True means the member is a known member and was present at the start of the cycle still, False means the member is unknown or not available</returns>
        bool CheckAvailable(NetworkAddress address);
        /// <summary>
        /// Returns this member's own token, the one packaged into outgoing messages and used in
        /// local scoring.
        /// </summary>
        CongregationToken GetOwnToken();
        /// <summary>
        /// Gives the last modification time known for one member, for comparison against the local
        /// LMA and LMM.
        /// </summary>
        DateTime GetLastModified(NetworkAddress member);
        /// <summary>
        /// Moves LastModifiedAttachment to the given stamp, which in turn can move
        /// LastModifiedLocal, as that tracks the later of LMA and LMM.
        /// </summary>
        void UpdateLastModifiedAttachment(DateTime lastrts);
        /// <summary>
        /// Signals that synchronization with peers has finished for this state.
        /// </summary>
        void SynchronizeComplete();
    }
}
