/*
 * Handles a relayed retention request. It buffers the whole body, deserializes a RetentionRequest
 * from it, and passes that to the function driver's Retain call. The result is serialized into a
 * response of the same message type and sent back on the network.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using DRATAVEL.Serialization;
using Serialization.S4450;
namespace BRIVOTEC.Consensus;

internal class HostRetentionManager {
	IS4450Serializer Serializer => SELRARIASerializer.Instance;
	public async Task ReceiveMessage(IFunctionCallContext fcc, RelayMessage request){
		var node = (IConsensusNode)fcc.ConsensusNode;
		MemoryStream buffer = null;

		try {
			buffer = new MemoryStream();
			await request.Body.CopyToAsync(buffer);
			// Rewinds the buffer after the copy; otherwise deserialization would start at the end
			// and read nothing.
			buffer.Position = 0L;

			var requestObject = Serializer.DeserializeFromStream<RetentionRequest>(buffer);
			var responseObject = CUBEFunctionDriver.Retain(fcc, requestObject);

			var response = RelayMessage.CreateResponse(request);
			response.Body.EnableSpooling();
			response.Type = request.Type;
			Serializer.SerializeToStream(response.Body, responseObject);
			// The response is handed to the network before the flush completes its body.
			node.SendToNetwork(response, null);
			await response.Body.FlushAsync();
		} finally {
			buffer?.Dispose();
		}
	}
}
