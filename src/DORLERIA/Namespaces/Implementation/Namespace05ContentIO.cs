/*
 * Gives namespaces a default way to read and write stream content when the target is an
 * IStreamRepository. Each write logs a security warning unless a trace flag turns it off. A write
 * stores the stream under its digest, skipping the upload when the repository already holds that
 * digest, and requires the digest to match the original's. Reads fetch by digest from the given
 * source or from the original's selected repository. Any other kind of target raises
 * ArgumentException.
 */
using System;
using System.IO;
using Common;
using DORLERIA.Content.Streams;
using DORLERIA.Diagnostics;
using DORLERIA.Exceptions;
using DORLERIA.Interfaces;
using DORLERIA.Streams;

namespace DORLERIA.Namespaces.Implementation {

	public abstract class Namespace05ContentIO : Namespace04Attributes {

		protected override IStreamContent WriteContent(Stream stream, IStreamContent original, object destination, ITransferContext tc, IDirectedStreamContent directed) {
			if (!ClassTrace.IsTraceEnabled(typeof(DisableNamespaceSecurityWarningsTraceFlag))) {
				Log.Warning($"W2069-08: namespace [{this}] method [WriteContent] is bare; please override; *** NO SECURITY ***");
			}
			IStreamRepository repository = ValidateRepository(destination);
			// The digest check runs here and again inside WriteRepositoryStream, so a mismatch
			// fails the whole write.
			byte[] digest = WriteRepositoryStream(repository, original.OriginalDigest, stream);
			if (!new ByteArrayComparer().Equals(original.OriginalDigest, digest)) {
				throw new Exception($"[{this}] write content error: digest mismatch.");
			}
			// The returned content carries the stored digest and original size and points at the
			// destination it was written to.
			IStreamContent content = new StaticStreamContent(digest, original.FileSize, default(string), false);
			content.SetSelectedRepository(destination);
			return content;
		}

		protected override Stream ReadContent(IStreamContent original, object source) {
			// A null source falls back to the repository the content was last placed in.
			source = source ?? original.SelectedRepository;
			return ValidateRepository(source).Get(original.OriginalDigest, null);
		}

		private IStreamRepository ValidateRepository(object argument) {
			if (argument is IStreamRepository repository) return repository;
			throw new ArgumentException($"[{this}] repository [{argument}] is not supported.");
		}

		private byte[] WriteRepositoryStream(IStreamRepository destination, byte[] digest, Stream stream) {
			byte[] result;
			// Head is only asked when a digest is known. If the repository already has it, the
			// digest is returned without reading the stream.
			bool exists = digest != null && destination.Head(digest, null);
			if (!exists) {
				result = destination.Put(stream, null);
				if (!new ByteArrayComparer().Equals(digest, result)) {
					throw new DigestMismatchException($"E3159-07: namespace writing repository [{destination}] digest mismatch.");
				}
			}
			else {
				result = digest;
			}
			return result;
		}
	}
}
