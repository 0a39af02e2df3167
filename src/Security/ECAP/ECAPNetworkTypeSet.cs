/*
 * Supplies the fixed list of types the ECAP BER serializer works with: elements, messages, reasons
 * and security methods. ECAPBERSerializer wraps an instance of this class in its shared static
 * type collection, so the list is fixed once that collection is built.
 */
namespace Security.ECAP;

using System;
using System.Collections.Generic;
using Common;
using Security.Reason;
using Security.ECAP.Messages;
using Security.ECAP.Elements;
using Security.Methods;
using Security.Methods.Symmetric;
using Security.Methods.Asymmetric;

public class ECAPNetworkTypeSet : ITypeSet
{
    /// <summary>
    /// Base classes such as Element, SubscriberElement, SecurityReason, SecurityMethod and
    /// ProtectionMethod appear here next to their subclasses. A new element, message, reason or
    /// method class sent over ECAP is added to this array to become part of the type set.
    /// </summary>
    private static readonly Type[] _types =
    {
        typeof(ImplicitSignature),
        typeof(Element),
        typeof(PublicKeyElement),
        typeof(ClientEphemeralElement),
        typeof(ServerEphemeralElement),
        typeof(CertificateElement),
        typeof(IssuedCertificateElement),
        typeof(ElementCollection),
        typeof(ProtectedElement),
        typeof(SubscriberElement),
        typeof(EmailSubscriberElement),
        typeof(MTNSubscriberElement),
        typeof(ActivationCodeElement),
        typeof(AnonymousAlphaElement),
        typeof(ImplicitCertificateCompletionValue),
        typeof(CredentialElement),
        typeof(SequenceElement),
        typeof(TicketPayloadElement),
        typeof(ServiceIdentificationElement),
        typeof(RequestedClassElement),
        typeof(NameRequestedElement),
        typeof(OriginalCredentialElement),
        typeof(ProtectionSelectorElement),
        typeof(Commitment),
        typeof(Challenge),
        typeof(Response),
        typeof(Ticket),
        typeof(Request),
        typeof(Status),
        typeof(Publish),
        typeof(Messages.Error),
        typeof(SecurityReason),
        typeof(InvalidSubscriberNameReason),
        typeof(ActivationCodeRequiredReason),
        typeof(CertificateIssueReason),
        typeof(InvalidCredentialReason),
        typeof(SecurityMethod),
        typeof(PasswordMethod),
        typeof(CryptokiMethod),
        typeof(ProtectionMethod),
        typeof(AesCbcHmacSha256ProtectionMethod),
        typeof(AesGcmProtectionMethod)
    };

    /// <summary>
    /// Returns the static array itself rather than a copy, so every caller gets the same instance.
    /// </summary>
    public IEnumerable<Type> GetTypes()
    {
        return _types;
    }
}
