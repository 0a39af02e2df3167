/*
 * Builds debug text for a certificate store and a contingent monitor, one line per entry. It also
 * decides whether synchronization with a remote node should start.
 */
using System.Text;

namespace BRIVOTEC.Consensus
{
    using Common;

    using BRIVOTEC.Consensus.Abstract;
    using BRIVOTEC.Consensus.Data;
    using BRIVOTEC.Security;
    using BRIVOTEC.Security.Abstract;
    using ICertificateStore = BRIVOTEC.Security.Abstract.ICertificateStore;
    using BRIVOTEC.Security.Data;

    public static class ContingentMonitorExtensions
    { 
        public static string ToDebugString(this ICertificateStore cs)
        { 
            StringBuilder result = new StringBuilder();

            foreach (CertificateSubjectStatus status in cs.Certificates)
                result.AppendFormat("D4748-02: [{0,-30}] {1}", status.Subject, status.NumberOfAcceptVoters).AppendLine();

            return result.ToString();
        }

        public static string ToDebugString(this IContingentMonitor monitor, IContingentRoutingTable? rt = null)
        { 
            StringBuilder result = new StringBuilder();

            foreach (IContingentNodeMonitor node in monitor.Nodes)
            { 
                // Nodes without a certificate status get an empty status, so the subject column
                // prints blank instead of dereferencing null.
                CertificateSubjectStatus status = node.CertificateStatus ?? new CertificateSubjectStatus();
                // A route is looked up only when a routing table is passed; without one the R
                // column stays blank for every node.
                RoutingVector? rv = rt != null ? rt.GetRoute(node.Address) : null;
                // Flag letters are A active, L local, C member, Q status pending, S
                // synchronization completed and R route known. A blank stands in for each false
                // flag, so the columns stay aligned. The quoted synchronization state is padded to
                // 16 characters.
                result.AppendLine($"D4748-09: {node.Address?.ToString()} {(node.IsActive ? "A" : " ")}{(node.IsLocal ? "L" : " ")}{(node.IsMember ? "C" : " ")}{(node.IsStatusPending ? "Q" : " ")}{(node.Synchronization == SynchronizationState.Completed ? "S" : " ")}{(rv != null ? "R" : " ")} {node.Synchronization.ToString().SQLIDQuote().PadRight(16)} [{status.Subject?.ToString()}]");
            }
            return result.ToString();
        }

        /// <summary>
        /// True only for an active, non-local node with no pending status whose synchronization is
        /// still NotStarted. Once the state changes, it returns false.
        /// </summary>
        public static bool ShouldSynchronizationBeStarted(this IContingentNodeMonitor node)
        { 
            return !node.IsLocal
        && node.IsActive
        && !node.IsStatusPending
        && node.Synchronization == SynchronizationState.NotStarted;
        }
    }
}
