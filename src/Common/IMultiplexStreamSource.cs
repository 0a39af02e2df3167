using System.Threading.Tasks;

namespace Common
{
	/// <summary>
	/// Interface to a data provider of acquired streamed content
	/// </summary>
	public interface IMultiplexStreamSource
	{
		/// <summary>
		/// The returned value is the length of the content the reader sees.
		/// </summary>
		long RegisterReader(MultiplexReadStream reader);
		/// <summary>
		/// Reads at an absolute position, so several readers can share one source.
		/// </summary>
		int ReadAcquiredStream(long position, byte[] buffer, int offset, int count);
		void UnRegisterReader(MultiplexReadStream reader);
	}

	public interface IMultiplexStreamSourceAsync : IMultiplexStreamSource
	{
		Task<int> ReadAcquiredStreamAsync(long position, byte[] buffer, int offset, int count);
	}

	public interface IMultiplexStreamSourceCondition : IMultiplexStreamSource
	{
		/// <summary>
		/// Reports whether the source can be read at present.
		/// </summary>
		bool IsAvailable { get; }

	}
}
