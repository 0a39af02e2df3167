/*
 * Answers session requests relayed to the host. Each request body is deserialized and handled by
 * Transact, and either the result or an error indication is serialized into a single reply
 * addressed back to the sender. Only status requests are supported, and their result items are
 * adjusted to describe this node, its repository and its server. Errors raised during handling are
 * logged as warnings and returned to the sender instead of being thrown.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using Common;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Serialization;
using Serialization.S4450;
namespace BRIVOTEC.Consensus;

internal class HostSessionManager : Common.Stateful.StatefulObject {
	public NetworkConsensusNode Node { get; }
	public static IS4450Serializer Serializer = new SELRARIASerializer();

	public HostSessionManager(NetworkConsensusNode node) {
		this.Node = node;
	}

	protected bool ShowIO => false;

	public IEnumerable<Message> ReceiveMessage(IFunctionCallContext fcc, RelayMessage request){
		// Swapping sender and recipient and copying the request timestamp ties the reply to this
		// request.
		var response = new RelayMessage(null);
		response.Recipient = request.Sender;
		response.Sender = request.Recipient;
		response.RequestTimestamp = request.Timestamp;
		response.Type = request.Type;

		// Deserialization happens outside the try, so a malformed body throws to the caller
		// instead of producing an error indication.
		var inputObject = Serializer.DeserializeFromStream<object>(request.Body);
		object outputObject;

		try {
			outputObject = this.Transact(fcc, inputObject, request.Sender);
		} catch(Exception x) {
			this.Warning(true, "U4762-17: CUBE session HOST error: " + x.Message, x);
			outputObject = new ErrorIndication() { ErrorMessage = x.ToSummaryString() };
		}

		Serializer.SerializeToStream(response.Body, outputObject);
		response.Body.Flush();

		// Because this method is an iterator, none of its body runs until the caller enumerates
		// the result.
		yield return response;
	}

	object Transact(IFunctionCallContext fcc, object input, NetworkAddress sender){
		object output;

		if(input is StatusRequest rq) {
			this.Trace(this.ShowIO, "W4762-23: CUBE session STATUS ----- " + sender?.ToString() + " ---->", Common.ObjectDebugFormatter.ToDebugString(rq));
			var rp = CUBEFunctionDriver.Status(fcc, rq);

			rp.Items = ConvertStatusItems(rp.Items).ToList();
			output = rp;

			this.Trace(this.ShowIO, "W4762-23: CUBE session STATUS <---- " + sender?.ToString() + " -----", Common.ObjectDebugFormatter.ToDebugString(output));
		} else {
			// Any input other than a status request throws, and ReceiveMessage turns that
			// exception into an error indication.
			throw new NotSupportedException("R4762-18: CUBE host session did not support [" + input?.ToString() + "].");
		}

		return output;
	}

	IEnumerable<object> ConvertStatusItems(IEnumerable<object> arguments){
		foreach(var argument in arguments) {
			if(argument is NodeStatus ns) {
				// A node status is kept only when its address matches this node's address, and it
				// is then filled with this node's readiness, consensus-node count and key count.
				// Statuses for other nodes are dropped from the result.
				if(ByteArrayComparer.CompareS(ns.LNA, this.Node.Address.BAddress) == 0) {
					ns.IsConsensusNode = this.Node.IsReady;
					ns.NumberOfNodes = this.Node.Contingent.NumberOfConsensusNodes;
					ns.NumberOfKeys = this.Node.Urn.Count;
					yield return ns;
				}
			} else if(argument is RepositoryStatus rs) {
				// Repository status is rewritten to point at this node's contingent and marked as
				// a distributed repository.
				rs.Location = "cube:" + this.Node.ContingentName;
				rs.Owner = "repository-owner.example/YOUR_NODE_ID";
				rs.Kind = RepositoryKind.Distributed;
				yield return rs;
			} else if(argument is ServerStatus ss) {
				ss.ProductName = "CUBE Unity 5239";
				yield return argument;
			} else {
				yield return argument;
			}
		}
	}
}
