/*
 * Registers each consensus message type with the shared message type registry, pairing all twelve
 * with the same serializer type. The lock and flag make repeated or concurrent calls register only
 * once, so any setup path can call it without duplicating entries.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Serialization;

namespace BRIVOTEC.Consensus
{
    public static class ConsensusCommonSetup
    {
        private static readonly object _syncroot = new object();
        /// <summary>
        /// Set to true only inside the lock and never reset.
        /// </summary>
        private static bool _weremessagetypesregistered = false;

        public static void RegisterMessageTypes()
        {
            lock (_syncroot)
            {
                if (!_weremessagetypesregistered)
                {
                    // The flag is set before registering, so if a Register call throws, later
                    // calls see the flag and do not retry the remaining types.
                    _weremessagetypesregistered = true;
                    var registry = MessageTypeRegistry.Instance;
                    registry.Register(typeof(InsertRequest), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(MasterMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(QueryMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(AttachMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(QuotaControlMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(StatusMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(CertificateMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(FailureMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(SynchronizeMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(CongregateMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(SubscribeMessage), typeof(ContingentMessageSerializer));
                    registry.Register(typeof(NotificationMessage), typeof(ContingentMessageSerializer));
                }
            }
        }
    }
}
