namespace BRIVOTEC.Components;

using System.IO;
using System.Threading.Tasks;

/// <summary>
/// A client node that carries one request stream to its service and hands back the reply
/// stream.
/// </summary>
public interface INetworkClientNode
{
    /// <summary>
    /// Sends the input as the body of one relay request, with the access token in its setup, and
    /// completes with the reply body.
    /// </summary>
    Task<Stream> TransactStream(Stream input, byte[] accesstoken = null);
}
