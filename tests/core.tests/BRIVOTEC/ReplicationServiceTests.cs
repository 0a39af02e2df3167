/*
 * Checks that ReplicationService stops delivering to an observer once its request has been
 * answered. CountingObserver counts ReceiveResponse calls and returns no messages. Two responses
 * are built from the same request and both are fed in, yet the count must stay at one. That shows
 * the registration was dropped after the first answer.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Replication;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Logical;
using Xunit;

namespace core.tests.BRIVOTEC;

public class ReplicationServiceTests
{
    private class CountingObserver : IReplicationObserver
    {
        public int Responses;
        public Task<ConsensusReplicationResult> Start() => Task.FromResult(new ConsensusReplicationResult());
        public IEnumerable<Message> ReceiveResponse(RelayMessage message) { Responses++; return new Message[0]; }
        public void ReceiveServiceStatus(ServiceStatusMessage status) { }
    }

    [Fact]
    public void AnAnsweredRequestNoLongerHoldsItsObserver()
    {
        // The service is built with nulls and with a delegate that does nothing, so only
        // RegisterRequest and ReceiveMessage are exercised.
        var service = new ReplicationService(null, _ => { }, null);
        var request = ReplicationService.CreateReplicationRequest(NetworkAddressManager.AllocateAddress(), NetworkAddressManager.AllocateAddress());
        var observer = new CountingObserver();
        service.RegisterRequest(request, observer);

        service.ReceiveMessage(ReplicationService.CreateReplicationResponse(request));
        service.ReceiveMessage(ReplicationService.CreateReplicationResponse(request));

        Assert.Equal(1, observer.Responses);
    }
}
