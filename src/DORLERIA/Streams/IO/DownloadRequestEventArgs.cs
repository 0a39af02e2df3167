/*
 * Carries a stream key to the download handlers of each context in a chain, and collects the
 * repository locations they add.
 */
using DORLERIA.Diagnostics;
using DORLERIA.Streams.Diagnostics;
using DORLERIA.Streams.Abstract;
using DORLERIA.Streams.Data;
using DORLERIA.Streams.IO.Contexts;
using Common;

namespace DORLERIA.Streams.IO;

public class DownloadRequestEventArgs
{
	public byte[] StreamKey { get; }

	public RepositoryLocatorList Repositories { get; }

	public DownloadRequestEventArgs(byte[] streamkey)
	{
		StreamKey = streamkey;
		Repositories = new RepositoryLocatorList(validate:true);
	}
}
