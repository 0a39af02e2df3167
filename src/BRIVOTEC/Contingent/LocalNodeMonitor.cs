/*
 * Monitors the node itself. Because IsLocal is true, the base class starts it synchronized,
 * connects it without a service status exchange and has it send no meshing request. Its step
 * methods move between ready states without waiting for any remote reply: StartInjection,
 * StartMeshing, StartRecovery and StartJoin each advance one step from a fixed source state. A
 * call made in any other state does nothing and reports no warning.
 */
using Common;
using Common.Stateful;
using BRIVOTEC.Consensus;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security;
using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Exceptions;

namespace BRIVOTEC.Contingent
{
    internal class LocalNodeMonitor : ContingentNodeMonitor, ILocalContingentNode
    {
        /// <summary>
        /// Read by the base constructor, which is why it is a constant.
        /// </summary>
        public override bool IsLocal => true;

        public LocalNodeMonitor(ContingentMonitor monitor, NetworkAddress address)
            : base(monitor, address, GuardDisposition.Self)
        {
        }

        /// <summary>
        /// Goes from Connected straight to InjectionReady, skipping InjectionWait, so no injection
        /// request is sent. Unlike the other steps, this does not take _syncroot.
        /// </summary>
        public bool StartInjection()
        {
            bool result;

            if (State is Connected)
            {
                SetState(new InjectionReady());
                result = true;
            }
            else
            {
                result = false;
            }

            return result;
        }

        public override void StartMeshing()
        {
            lock (_syncroot)
            {
                if (State is InjectionReady)
                {
                    // Moves directly to MeshingReady, so no meshing wait or reply is involved.
                    SetState(new MeshingReady());
                }
            }
        }

        public bool CompleteMeshing()
        {
            bool changed = false;

            // From the same InjectionReady source as StartMeshing, but to MeshingWait, whose entry
            // sends nothing for a local monitor; returns true only when it moved.
            if (State is InjectionReady)
            {
                SetState(new MeshingWait());
                changed = true;
            }

            return changed;
        }

        public override void StartRecovery()
        {
            lock (_syncroot)
            {
                if (State is MeshingReady)
                {
                    // Recovery is skipped for the local node: it never enters RecoveryWait.
                    SetState(new RecoveryReady());
                }
            }
        }

        public override void StartJoin()
        {
            lock (_syncroot)
            {
                if (State is RecoveryReady)
                {
                    SetState(new JoinReady());
                }
            }
        }
    }
}
