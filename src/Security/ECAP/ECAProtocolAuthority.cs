/*
 * Drives the authority side of anonymous enrolment. It validates the first Request and checks the
 * email subscriber name through IPrincipalAuthority. It then either sends an activation code and
 * asks for it back, or issues an implicit certificate at once. Follow-up Requests are checked
 * against the activation code when one was required. In the AuthorityCanPublish state, a Publish
 * from the client goes to the authority service and is answered with a Ticket. State objects set
 * through SetState choose the handler for each incoming message.
 */
namespace Security.ECAP;

using System;
using Common;
using Security.ECAP.States;
using Security.Exceptions;
using Security.Interfaces;
using Security.Interfaces.Authorities;
using Security.Interfaces.KeyStores;
using Security.Principals;
using Security.Reason;
using Security.ECAP.Messages;
using Security.ECAP.Elements;

/// <summary>
/// Represents sequence flow for the authority system.
/// </summary>
internal class ECAProtocolAuthority : ECAProtocolServer
{
    public string RequestedClass { get; private set; }
    public SubscriberElement SN { get; private set; }
    public string SubscriberName { get; private set; }
    public Key Alpha { get; private set; }
    public bool IsActivationRequired { get; set; }

    public ECAProtocolAuthority(IServiceProvider principal)
        : base(principal)
    {
    }

    protected override object ProcessOverride(object m)
    {
        // Only the first follow-up is type-checked. In AuthorityProcessSubsequentRequest the
        // message is cast to Request directly, so another message type there throws
        // InvalidCastException.
        if(State is AuthorityWaitRequest && m is Request)
        {
            SetState(new AuthorityProcessSubsequentRequest());
            return ProcessNextRequest((Request)m);
        }
        if(State is AuthorityProcessSubsequentRequest)
        {
            return ProcessNextRequest((Request)m);
        }
        if(State is AuthorityCanPublish)
        {
            if(m is Publish)
            {
                return ProcessPublish((Publish)m);
            }
        }
        return base.ProcessOverride(m);
    }

    protected override object ProcessFirstRequest(Request request)
    {
        SetState(new AuthorityProcessFirstRequest());

        // validation.
        Validate(request.Elements);
        // determine requested properties.
        foreach(var e in ValidatedElements)
        {
            // Subscriber, alpha and sequence elements are read separately below. If several
            // RequestedClassElements appear, the last one wins. Any other element only raises
            // warning W2211-15.
            if(e is SubscriberElement or AnonymousAlphaElement or SequenceElement)
            {
                continue;
            }
            else if(e is RequestedClassElement rce)
            {
                RequestedClass = rce.ClassIdentifier;
            }
            else
            {
                Warning("W2211-15: authority request element [" + e + "] was ignored.");
            }
        }
        SN = ValidatedElements.GetElement<SubscriberElement>();
        // The client's ephemeral public key is loaded once and kept for the later Issue call.
        Alpha = LoadKey(ValidatedElements.GetElement<AnonymousAlphaElement>());
        // assert subscriber name is valid.
        if (!ValidateSubscriberName(SN))
        {
            return CreateError(new InvalidSubscriberNameReason());
        }
        // determine if we are confirming proof of identity, or causing an issue to bootstrap security.
        object response = null;
        // respond.
        if (this.GetService<IPrincipalAuthority>().IsActivationRequired(this, SubscriberName))
        {
            IsActivationRequired = true;
            this.GetService<IPrincipalAuthority>().SendActivationCode(this, SubscriberName);
            // respond with request for activation code.
            response = Construct(typeof(Status), new ActivationCodeRequiredReason());
            // Waiting for a Request routes the client's next message through ProcessNextRequest.
            SetState(new AuthorityWaitRequest());
        }
        else
        {
            response = IssueCertificate();
        }
        return response;
    }

    /// <summary>
    /// ProcessOverride has already set AuthorityProcessSubsequentRequest before this runs. A wrong
    /// activation code therefore answers with another ActivationCodeRequiredReason Status and
    /// leaves the state there, so the client can retry as often as it sends Requests.
    /// </summary>
    private object ProcessNextRequest(Request request)
    {
        Validate(request.Elements);
        // perform operation depending on state.
        if(IsActivationRequired)
        {
            var ac = ValidatedElements.GetElement<ActivationCodeElement>();
            if(!this.GetService<IPrincipalAuthority>().ValidateActivationCode(this, ac.ActivationCode))
            {
                // activation code invalid: reject.
                return Construct(typeof(Status), new ActivationCodeRequiredReason());
            }
        }
        return IssueCertificate();
    }

    private object IssueCertificate()
    {
        byte[] completion;
        // The certificate is issued for the validated SubscriberName; the completion value goes
        // with it so the client can finish the implicit
        // certificate.
        var issued = this.GetService<IPrincipalAuthority>().Issue(this, SubscriberName, Alpha, out completion);
        // The Status bundles the issue reason, the encoded certificate and the completion value,
        // which the client needs together to finish its key.
        var response = Construct(typeof(Status), new CertificateIssueReason(), new IssuedCertificateElement(issued.GetBytes()), new ImplicitCertificateCompletionValue()
            {
                RawData = completion
            });
        SetState(new AuthorityReady());

        return response;
    }

    private bool ValidateSubscriberName(SubscriberElement sn)
    {
        // Only email subscriber elements can pass. The service returns the accepted name, or null
        // to reject it; any other SubscriberElement type returns false without calling the
        // service.
        if(sn is EmailSubscriberElement)
        {
            SubscriberName = this.GetService<IPrincipalAuthority>().ValidateSubscriberName(this, sn.Name);
            if (SubscriberName != null)
            {
                return true;
            }
        }
        return false;
    }

    private object ProcessPublish(Publish publish)
    {
        Validate(publish.Elements);
        var cert = ValidatedElements.GetElement<CertificateElement>();
        // ensure that certificate validates.
        this.GetService<IPrincipalAuthority>().Publish(this, cert.EncodedCertificate);
        // send ticket.
        var ticket = Construct(typeof(Ticket));
        SetState(new AuthorityPublished());

        return ticket;        
    }    
}
