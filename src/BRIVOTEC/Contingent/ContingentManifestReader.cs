/*
 * Parses a stream into a new manifest document and returns it as IContingentManifest.
 */
namespace BRIVOTEC.Contingent {
    using System.IO;
    using Common;

    internal class ContingentManifestReader {
		public static IContingentManifest Load(Stream source) {
			var d = new ContingentManifest4776();
			d.Load(source);
			return d;
		}
	}

}
