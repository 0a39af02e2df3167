/*
 * Monitors another node. Each step enters a wait state whose entry in the base class sends the
 * request for that step, and a later reply handled in the base moves it to the matching ready
 * state. StartRecovery and StartJoin report a call in the wrong state as a warning through
 * ReportUnhandledCall; StartMeshing ignores it silently.
 */
using Common;
using Common.Stateful;
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Exceptions;

namespace BRIVOTEC.Contingent
{
    internal class RemoteNodeMonitor : ContingentNodeMonitor
    {
        public override bool IsLocal => false;

        public RemoteNodeMonitor(ContingentMonitor monitor, NetworkAddress address, GuardDisposition disposition)
            : base(monitor, address, disposition)
        {
        }

        public override void StartMeshing()
        {
            lock (_syncroot)
            {
                if (State is InjectionReady)
                {
                    // Entering MeshingWait sends the meshing request; ReceiveMeshing moves on once
                    // a response has arrived.
                    SetState(new MeshingWait());
                }
            }
        }

        public override void StartRecovery()
        {
            lock (_syncroot)
            {
                if (State is MeshingReady)
                {
                    // Recovery waits only when the node last reported Operational through
                    // ReceiveNodeState. Otherwise it goes straight to RecoveryReady with no
                    // request sent, which leaves WasRecoveryPerformed unchanged.
                    if (NodeStateRemote == ContingentNodeState.Operational)
                    {
                        SetState(new RecoveryWait());
                    }
                    else
                    {
                        SetState(new RecoveryReady());
                    }
                }
                else
                {
                    ReportUnhandledCall("StartRecovery");
                }
            }
        }

        public override void StartJoin()
        {
            lock (_syncroot)
            {
                if (State is RecoveryReady)
                {
                    // Entering JoinWait sends the join request; ReceiveJoinResponse then moves to
                    // JoinReady, after which SetOperational can finish.
                    SetState(new JoinWait());
                }
                else
                {
                    ReportUnhandledCall("StartJoin");
                }
            }
        }
    }
}
