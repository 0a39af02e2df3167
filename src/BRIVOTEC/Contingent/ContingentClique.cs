/*
 * Caches the contingent's member set and an identifier hashed from it, and recomputes both when
 * the certificate store's LastModified moves past LastRevalidated. Reading Members runs
 * ContingentMembershipAnalysis on demand; reading SOCMID hashes the current member addresses
 * through ContingentComputations. Both paths take the same lock. A member recomputation clears the
 * cached identifier, so the next SOCMID read rebuilds it from the new set.
 */
using BRIVOTEC.Security;
using Common;

namespace BRIVOTEC.Contingent
{
    internal class ContingentClique
    {
        public DateTime LastRevalidated { get; private set; }

        public IReadOnlyCollection<IContingentNodeMonitor> Members => ValidateMembers();

        private ContingentMonitor M { get; }
        private ICertificateStore CS { get; }

        public ContingentClique(ContingentMonitor monitor, ICertificateStore cs)
        {
            this.M = monitor;
            this.CS = cs;
        }

        /// <summary>
        /// Always false, so the verbose traces below are suppressed.
        /// </summary>
        private bool Verbose => false;

        public string Tag { get => M.Node.Address.NetworkName!; }

        public override string ToString()
        {
            return "Clique(" + Tag + ")";
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        private readonly object _syncroot = new object();

        private IReadOnlyCollection<IContingentNodeMonitor> _members;

        private IReadOnlyCollection<IContingentNodeMonitor> ValidateMembers()
        {
            lock (_syncroot)
            {
                if (_members == null || LastRevalidated < CS.LastModified)
                {
                    // Recorded before the analysis runs. If the store changes during the analysis,
                    // LastModified stays ahead and the next read recomputes again.
                    this.LastRevalidated = CS.LastModified;

                    var collected = new ContingentMembershipAnalysis(M, CS) { Tag = Tag }
                        .GetConsensusNodes();
                    // A result of fewer than two nodes yields an empty set rather than a one-node
                    // clique.
                    if (collected.Length < 2)
                    {
                        _members = new HashSet<IContingentNodeMonitor>();
                    }
                    else
                    {
                        _members = collected.ToHashSet();
                    }

                    Trace(this.Verbose, LogSeverity.information,
                        "M5216-12: computed clique ("
                        + _members.Select(e => e.Address.NetworkName).ToSeparatorList()
                        + ")");

                    _socmid = null;
                }
            }
            return _members;
        }

        public byte[] SOCMID { get => ValidateSOCMID(); }

        private byte[] _socmid;

        private byte[] ValidateSOCMID()
        {
            lock (_syncroot)
            {
                if (_socmid == null || LastRevalidated < CS.LastModified)
                {
                    // Reads Members while holding _syncroot. C# lock is reentrant on the same
                    // thread, so the nested lock in ValidateMembers does not block.
                    _socmid = ContingentComputations.ComputeNodeSetIdentifier(this.Members.Select(m => m.Address));

                    Trace(this.Verbose, LogSeverity.debug,
                        "M5231-14: computed sef of members identifier "
                        + _socmid.To7String() + ".");
                }
            }
            return _socmid;
        }

    }
}
