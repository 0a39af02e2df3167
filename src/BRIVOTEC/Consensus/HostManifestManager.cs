/*
 * Handles a relayed manifest request. It reads the manifest header from the request body, copies
 * what remains of the body as content, and passes the action, content type and content to the
 * function driver. The reply carries a new header with the driver's content type, followed by the
 * driver's content when there is any, and uses the same message type as the request. Any failure
 * is logged as a warning and rethrown.
 */
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Network;
using BRIVOTEC.Consensus.Serialization;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Physical;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Network.Abstract;
using Serialization.S4450;
using Common;
namespace BRIVOTEC.Consensus;

internal class HostManifestManager : Common.Stateful.StatefulObject {
	public async Task ReceiveMessage(IFunctionCallContext fcc, RelayMessage request){
		MemoryStream buffer = null;
		var node = (IConsensusNode)fcc.ConsensusNode;
		ManifestMessageHeader header;

		try {
			// The header is read first; CopyToAsync then copies from wherever this read left the
			// stream.
			header = ManifestHeaderSerializer.Deserialize(request.Body);
			buffer = new MemoryStream();
			await request.Body.CopyToAsync(buffer);
			var contentChunk = buffer.ToArray();

			var sourceRequest = new ManifestRequest();
			sourceRequest.Action = header.Action;
			sourceRequest.ContentType = header.ContentType;
			sourceRequest.Content = contentChunk;
			var sourceResponse = CUBEFunctionDriver.Manifest(fcc, sourceRequest);

			header = new ManifestMessageHeader();
			header.ContentType = sourceResponse.ContentType;
			var response = RelayMessage.CreateResponse(request);
			// The response is sent right after its header is written. The content is appended
			// afterwards, and the flush at the end completes the body.
			response.Body.EnableSpooling();
			response.Type = request.Type;
			ManifestHeaderSerializer.Serialize(header, response.Body);
			node.SendToNetwork(response, null);

			if(sourceResponse.Content != null) {
				response.Body.Write(sourceResponse.Content);
			}			

			await response.Body.FlushAsync();
		} catch(Exception x) {
			Log.CreateWarning()
				.WithHeader("E5244-09: CUBE host MANIFEST manager error:")
				.WithFormattedData(request)
				.WithExceptionData(x)
			.Submit();
			// Rethrows after logging, so the caller still receives the original exception.
			throw;
		} finally {
			buffer?.Dispose();
		}
	}
}
