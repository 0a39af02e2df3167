/*
 * Builds outgoing consensus messages, filling sender, recipient, key and payload from the local
 * node, the distributed state or the incoming request. The response builders (query response,
 * failure report and relay response) swap the request's sender and recipient and copy its
 * Timestamp into RequestTimestamp, which ties the reply to the request. CreateCongregate is the
 * only builder that picks a recipient itself: it walks the cycle in one direction until it finds
 * an available peer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Design;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Data.Persistent;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Data;
using DRATAVEL.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Consensus.Exceptions;

namespace BRIVOTEC.Consensus.Factory;

internal class MessageFactory
{
    public static CongregateMessage CreateCongregate(IDistributedState ds, CongregationDirection direction, ICycle cycle)
    {
        // Any direction other than Left counts as +1. The walk starts one step away from the node,
        // never at distance 0.
        int dir = direction == CongregationDirection.Left ? -1 : +1;
        NetworkAddress address = ds.Node.Address;
        int distance = dir;

        while (true)
        {
            // Distance grows by one step in the chosen direction each pass. For Left the node asks
            // for candidates at -1, -2, -3 and so on, until one is available or the cycle wraps
            // back to itself.
            Candidate next = cycle.GetCandidate(address, distance);

            // An unavailable candidate is skipped, not treated as an error. Only a candidate that
            // is neither the node itself nor unavailable gets the message.
            if (next.Address != address && ds.CheckAvailable(next.Address))
            {
                return new CongregateMessage()
                {
                    Key = ds.Key,
                    Direction = direction,
                    Recipient = next.Address,
                    Sender = address,
                    Reports = ds.Reports.Summary,
                    Tokens = ds.Tokens,
                    Routing = ds.Routing,
                    Waiters = ds.Waiters
                };
            }
            // Reaching the node's own address means every other candidate in that direction was
            // unavailable. Without this check the loop would never end.
            if (next.Address == address)
            {
                throw new InsufficientCandidatesException("E3949-03: cycle exhausted.");
            }
            distance += dir;
        }
    }

    public static Message CreateQuery(INetworkNode sender, ConsensusKey key, NetworkAddress recipient)
    {
        return new QueryMessage()
        {
            Key = key,
            Sender = sender.Address,
            Recipient = recipient
        };
    }

    public static QueryMessage CreateQueryResponse(QueryMessage request, IEnumerable<AttachResult> attachments)
    {
        return new QueryMessage()
        {
            Timestamp = TimestampFactory.GetNextTimestamp(),
            RequestTimestamp = request.Timestamp,
            Sender = request.Recipient,
            Recipient = request.Sender,
            Key = request.Key,
            Attachments = attachments != null && attachments.Any() ? attachments.ToList() : null
        };
    }

    public static InsertRequest CreateInsertRequest(INetworkNode sender, ConsensusKey key, NetworkAddress recipient = null, params AttachParameters[] attachments)
    {
        return new InsertRequest()
        {
            Key = key,
            Sender = sender.Address,
            Routing = (sender as IConsensusNode)?.Routing,
            Recipient = recipient,
            Attachments = attachments,
        };
    }

    public static MasterMessage CreateMaster(
        IDistributedState ds,
        NetworkAddress address, 
        MasterList masterlist, 
        MasterDisposition disposition)
    {
        MasterMessage mm = new MasterMessage()
        {
            Sender = ds.Node.Address,
            Recipient = address,
            Key = ds.Key,
            List = masterlist,
            Disposition = disposition,
            LastModified = ds.GetOwnToken()?.LastModified ?? new DateTime()
        };

        // One route per list member, in member order, so Routing[i] belongs to List.Members[i].
        // This needs List to be non-null.
        mm.Routing = mm.List.Members.Select(ds.Node.RT.GetRoute).ToArray();

        return mm;
    }

    public static Message CreateFailureReport(INetworkNode sender, Message request, FailureReasonCode code, string reasontext = null)
    {
        return new FailureMessage()
        {
            Sender = sender.Address,
            Recipient = request.Sender,
            RequestTimestamp = request.Timestamp,
            ReasonCode = code,
            ReasonText = reasontext
        };
    }

    public static Message CreateCertificateMessage(
        INetworkNode sender,
        NetworkAddress recipient,
        IEnumerable<CubeNetCertificate> certificates)
    {
        return new CertificateMessage()
        {
            Sender = sender.Address,
            Recipient = recipient,
            Certificates = certificates?.ToArray()
        };
    }

    public static RelayMessage CreateResponse(RelayMessage input)
    {
        // The reply has a null payload and only reverses the addressing of the input.
        return new RelayMessage(null)
        {
            Sender = input.Recipient,
            Recipient = input.Sender,
            RequestTimestamp = input.Timestamp
        };
    }
}
