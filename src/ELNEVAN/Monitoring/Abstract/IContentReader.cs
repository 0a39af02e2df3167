/*
 * Asynchronously writes content of a declared content type into a destination stream.
 */
using System.IO;
using System.Threading.Tasks;

namespace ELNEVAN.Monitoring.Abstract {
	public interface IContentReader {

		string ContentType { get; }

		Task Read(Stream destination);
	}
}
