/*
 * Concrete ECIC signature method type with no members, derived directly from SignatureMethod.
 */
using System.Security;
using System.Security.Cryptography;
using Common;
using Serialization.BER;
using Security.Serialization;
using Security.Foundation;
using Security.Exceptions;
using Security.Interfaces;

namespace Security.Methods.Signature
{
    public class ECICSignatureMethod : SignatureMethod
    {
    }
}
