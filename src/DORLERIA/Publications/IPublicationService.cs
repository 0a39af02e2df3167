/*
 * Declares a publication service at a location that writes publications, enumerates them for
 * reading, and validates signatures; the certificate resolver is optional for reading but a
 * required argument for validation.
 */
using DORLERIA.Publications.Data;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using System.Threading.Tasks;

namespace DORLERIA.Publications {
  public interface IPublicationService {
    string Location { get; }
    Task<PublicationResult> Write(PublicationWriteParameters argument, object attachmentsigner = null);
    IPublicationEnumerator Read(PublicationReadParameters arguments, ICertificateResolver resolver = null);
    Task<bool> ValidateSignature(PublicationSignature signature, ICertificateResolver resolver);
  }
}
