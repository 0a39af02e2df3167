/*
 * Factory-created validator that checks a certificate object and returns an untyped result.
 */
using System;
using Serialization.BER;

namespace Security {
    [Common.ObjectFactory]
    public interface ICertificateValidator {        
        object ValidateCertificate(Object certificate);
    }
}
