/*
 * Drives a contingent's guards through a fixed startup sequence by reading each guard's state
 * snapshot and calling transition methods on the guards and on the local node. ComputeActions runs
 * seven steps in order: timeout handling, connection, injection, meshing, recovery, join and
 * operational. Before each step it resets the working index list and re-reads every guard's SSV,
 * so a step sees earlier steps' effects only through the guards' own state. Steps drop indexes
 * they have acted on, and an empty list after a step ends the pass early. Readiness checks compare
 * ContingentNodeState values with ordering operators, so they rely on the enum's declared order.
 */
using System.Text;
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Data.Persistent;
using Common;

namespace BRIVOTEC.Contingent
{
    public class ContingentAssessor
    {
        /// <summary>
        /// Snapshot of the contingent's node monitors taken in the constructor, so membership
        /// changes made later are not seen by this instance. Array positions are the indexes used
        /// by Indexes and SSVS.
        /// </summary>
        public IContingentNodeMonitor[] Guards { get; }
        public ConsensusNode Node { get; }

        public ContingentAssessor(ConsensusNode node)
        {
            this.Node = node;
            this.Guards = node.Contingent.Nodes.ToArray();
        }

        public override string ToString()
        {
            return $"{this.GetType().Name}({Node.NetworkName})";
        }

        /// <summary>
        /// Logs only when condition is true, and prefixes the message with this object's ToString
        /// padded to 30 characters.
        /// </summary>
        public void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity)
                    .WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data)
                    .Submit();
            }
        }

        /// <summary>
        /// Shorthand for an unconditional debug-level trace.
        /// </summary>
        private void Trace(string message, params object[] data)
        {
            this.Trace(true, LogSeverity.debug, message, data);
        }

        /// <summary>
        /// Positions into Guards still in play for the current step. The list is reset to every
        /// position at the start of each step, and steps remove the positions they have acted on.
        /// </summary>
        private List<int> Indexes { get; set; }
        /// <summary>
        /// Per-step snapshot of each guard's SSV, aligned with Guards by position, so every
        /// predicate within one step reads the same values.
        /// </summary>
        private ContingentGuardState[] SSVS { get; set; }

        /// <summary>
        /// Renders one row per index: the name padded to 12, then L and M for local and member,
        /// then the six handshake flags as [ ] &lt; &gt; ( ) or spaces, then the state. Example: a
        /// local member with both service-status flags set and nothing else shows "LM []" followed
        /// by spaces and its state.
        /// </summary>
        private string ToDebugString()
        {
            var buffer = new StringBuilder();
            buffer.Append("D5234-04: contingent node " + this.Node.NetworkName
                + " assessment guard state matrix:");

            foreach (var index in this.Indexes)
            {
                var ssv = SSVS[index];
                var guard = Guards[index];
                buffer.AppendLine();
                buffer.Append(guard.Address.NetworkName.PadRight(12));
                buffer.Append(" ");
                buffer.Append(ssv.IsLocal ? "L" : " ");
                buffer.Append(ssv.IsMember ? "M" : " ");
                buffer.Append(" ");
                buffer.Append(ssv.ServiceStatusReceived ? "[" : " ");
                buffer.Append(ssv.ServiceStatusRequested ? "]" : " ");
                buffer.Append(ssv.CertificateIssued ? "<" : " ");
                buffer.Append(ssv.CertificateReceived ? ">" : " ");
                buffer.Append(ssv.MeshingResponseReceived ? "(" : " ");
                buffer.Append(ssv.MeshingRequestReceived ? ")" : " ");
                buffer.Append(" " + ssv.LS.ToString().PadRight(16));
            }
            return buffer.ToString();
        }

        public void ComputeActions()
        {
            string? debugstring = null;
            // A contingent of zero or one guard is never assessed.
            if (Guards.Length < 2)
            {
                return;
            }

            // The step number selects the action. The order matters because each later step gates
            // on states reached through earlier ones, e.g. injection waits until every guard is at
            // least Connected.
            for (int s = 1; s <= 7; ++s)
            {
                // Rebuilt on every pass, so removals made by one step do not carry into the next
                // step.
                Indexes = Enumerable.Range(0, Guards.Length).ToList();
                SSVS = Guards.Select(g => g.SSV).ToArray();

                // Built at most once per call, from the snapshot taken before the first step acts.
                debugstring = debugstring ?? ToDebugString();

                switch (s)
                {
                    case 1: FailTimeouted(); break;
                    case 2: InitiateConnect(); break;
                    case 3: StartInjection(); break;
                    case 4: StartMeshing(); break;
                    case 5: StartRecovery(); break;
                    case 6: StartJoin(); break;
                    case 7: StartOperational(); break;
                }
                // Skips the remaining steps once a step has removed every index, e.g. when every
                // guard timed out in step 1.
                if (!Indexes.Any())
                {
                    break;
                }
            }

            ToDebugString();
        }

        /// <summary>
        /// A guard in Connecting that has both service-status flags set is concluded. A guard still
        /// below Connecting is told to start connecting and is removed. The loop iterates a copy
        /// because it removes from Indexes.
        /// </summary>
        void InitiateConnect()
        {
            foreach (int index in Indexes.ToList())
            {
                if (ShouldConcludeConnect(index))
                {
                    this.Guards[index].ConnectConclude();
                }
                else if (ShouldInitiateConnection(index))
                {
                    this.Guards[index].ConnectStart();
                    Indexes.Remove(index);
                }
            }
        }

        bool ShouldInitiateConnection(int index)
        {
            return this.SSVS[index].LS < ContingentNodeState.Connecting;
        }

        bool ShouldConcludeConnect(int index)
        {
            var p = this.SSVS[index];
            return p.LS == ContingentNodeState.Connecting
                && p.ServiceStatusReceived
                && p.ServiceStatusRequested;
        }

        /// <summary>
        /// An Unreachable guard that timed out is asked to connect again and stays in Indexes. Any
        /// other timed-out guard is failed with a TimeoutException that names its DebugState, and
        /// is removed.
        /// </summary>
        void FailTimeouted()
        {
            foreach (int index in Indexes.ToList())
            {
                var ssv = this.SSVS[index];
                if (ssv.IsTimedOut)
                {
                    if (ssv.LS == ContingentNodeState.Unreachable)
                    {
                        Guards[index].ConnectStart();
                    }
                    else
                    {
                        this.Guards[index].ReportFailed(
                            new TimeoutException("E5233-10: timeout out in state "
                                + Guards[index].DebugState + "."));

                        Indexes.Remove(index);
                    }
                }
            }
        }

        /// <summary>
        /// Start injecting when all guard node are sufficiently in startup states.
        /// </summary>
        private void StartInjection()
        {
            // Injection starts only when every remaining guard is at or past Connected,
            // including the local guard.
            if (Indexes.All(IsReadyForInjection))
            {
                // The local node enters injection before any remote guard is asked, and it does so
                // on every call for which the gate holds.
                this.Node.Self.StartInjection();

                // Send injection request to all nodes that were not injected symmetric.
                foreach (var index in Indexes.Where(ShouldSendInjectionRequest).ToList())
                {
                    // Only guards whose InjectionRequest returns true are removed; a false return
                    // leaves the index in place.
                    if (this.Guards[index].InjectionRequest())
                    {
                        Indexes.Remove(index);
                    }
                }
            }
        }

        private bool IsReadyForInjection(int index)
        {
            var ssv = this.SSVS[index];
            return ContingentNodeState.Connected <= ssv.LS;
        }

        /// <summary>
        /// Selects remote, connected guards from which no certificate has been received yet.
        /// </summary>
        private bool ShouldSendInjectionRequest(int index)
        {
            var ssv = this.SSVS[index];
            return !ssv.IsLocal && ssv.IsConnected && !ssv.CertificateReceived;
        }

        /// <summary>
        /// Meshing needs every guard at least InjectionReady or unreachable, and at least
        /// MinimumNumberOfNodes guards counted by IsCountedforMeshing. Example: four guards, one
        /// unreachable and three InjectionReady, with a minimum of 3. The count is 3, so the gate
        /// passes. With a minimum of 4 it fails, because the unreachable guard passes readiness but
        /// is not counted.
        /// </summary>
        private void StartMeshing()
        {
            if (Indexes.All(IsReadyForMeshing)
                && this.Node.Manifest.MinimumNumberOfNodes <= Indexes.Count(IsCountedforMeshing))
            {
                this.Node.Self.StartMeshing();

                foreach (var index in Indexes.Where(ShouldStartMeshing))
                {
                    this.Guards[index].StartMeshing();
                }
            }
        }

        private bool IsReadyForMeshing(int index)
        {
            var ssv = this.SSVS[index];
            return ContingentNodeState.InjectionReady <= ssv.LS || ssv.IsUnreachable;
        }

        /// <summary>
        /// Counts guards from InjectionReady through Operational inclusive; states after
        /// Operational are excluded.
        /// </summary>
        private bool IsCountedforMeshing(int index)
        {
            var ssv = this.SSVS[index];
            return ContingentNodeState.InjectionReady <= ssv.LS
                && !(ssv.LS > ContingentNodeState.Operational);
        }

        /// <summary>
        /// Only remote guards exactly at InjectionReady are told to mesh; guards already past it
        /// are left alone.
        /// </summary>
        private bool ShouldStartMeshing(int index)
        {
            var ssv = this.SSVS[index];
            return !ssv.IsLocal && ContingentNodeState.InjectionReady == ssv.LS;
        }

        /// <summary>
        /// Unlike meshing, the minimum is counted with the readiness predicate itself, so
        /// unreachable guards also count toward MinimumNumberOfNodes.
        /// </summary>
        private void StartRecovery()
        {
            if (Indexes.All(IsReadyForRecovery)
                && this.Node.Manifest.MinimumNumberOfNodes <= Indexes.Count(IsReadyForRecovery))
            {
                this.Node.Self.StartRecovery();

                foreach (int index in Indexes.Where(ShouldStartRecovery))
                {
                    this.Guards[index].StartRecovery();
                }
            }
        }

        /// <summary>
        /// Operator precedence groups this as (at least MeshingReady, not RecoveryWait, and a
        /// member) or unreachable. An unreachable guard therefore passes regardless of its state or
        /// membership.
        /// </summary>
        private bool IsReadyForRecovery(int index)
        {
            var ssv = this.SSVS[index];
            return ContingentNodeState.MeshingReady <= ssv.LS
                && ssv.LS != ContingentNodeState.RecoveryWait && ssv.IsMember
                || ssv.IsUnreachable;
        }

        private bool ShouldStartRecovery(int index)
        {
            var ssv = this.SSVS[index];
            return ssv.LS == ContingentNodeState.MeshingReady
                && ssv.IsMember && !ssv.IsLocal;
        }

        /// <summary>
        /// Join has no minimum-count check. Every guard must be at least RecoveryReady; then the
        /// local node and the remote guards exactly at RecoveryReady start joining.
        /// </summary>
        private void StartJoin()
        {
            if (Indexes.All(IsReadyForJoin))
            {
                this.Node.Self.StartJoin();
                foreach (var index in Indexes.Where(ShouldStartJoin))
                {
                    this.Guards[index].StartJoin();
                }
            }
        }

        private bool IsReadyForJoin(int index)
        {
            var ssv = this.SSVS[index];
            return ContingentNodeState.RecoveryReady <= ssv.LS;
        }

        private bool ShouldStartJoin(int index)
        {
            var ssv = this.SSVS[index];
            return ssv.LS == ContingentNodeState.RecoveryReady && !ssv.IsLocal;
        }

        private void StartOperational()
        {
            if (Indexes.All(IsReadyForOperations))
            {
                // Remote guards exactly at JoinReady are set operational before the local node is.
                // The earlier steps do the reverse and let the local node act first.
                foreach (var index in Indexes.Where(ShouldSetOperational))
                {
                    this.Guards[index].SetOperational();
                }
                this.Node.Self.SetOperational();
            }
        }

        private bool IsReadyForOperations(int index)
        {
            var ssv = this.SSVS[index];
            return ContingentNodeState.JoinReady <= ssv.LS;
        }

        private bool ShouldSetOperational(int index)
        {
            var ssv = this.SSVS[index];
            // Only remote guards at JoinReady match.
            return ssv.LS == ContingentNodeState.JoinReady && !ssv.IsLocal;
        }

    }
}
