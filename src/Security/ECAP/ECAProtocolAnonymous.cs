/*
 * Drives the client side of anonymous enrolment. When the challenge arrives, it sends a first
 * Request carrying an email subscriber name and a new ephemeral key. It then reacts to the
 * authority's Status: it either stops so the caller can supply a password or activation code, or
 * it installs the issued certificate and publishes it. The current state object decides which
 * incoming messages are handled here and which properties may be set. After the caller sets a
 * value, restarting sends the follow-up Request, and a Ticket received after publishing ends the
 * flow in AnonymousReady.
 */
namespace Security.ECAP;

using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Security.ECAP.States;
using Security.Exceptions;
using Security.Interfaces.Principals;
using Security.Interfaces.KeyStores;
using Security.Methods;
using Security.Reason;
using Security.ECAP.Messages;
using Security.ECAP.Elements;

/// <summary>
/// Represents sequence flow for the anonymous device.
/// </summary>
internal class ECAProtocolAnonymous : ECAProtocolClient
{
    public string RequestedClass { get; set; } = null;
    public string SubscriberName { get; set; } = null;
    public Key Alpha { get; private set; }
    public string ActivationCode
    {
        get => _ac;
        set
        {
            // Setting is allowed only while State is a CanSetActivationCode, otherwise
            // InvalidOperationException is thrown; reading has no such check.
            if (State is not CanSetActivationCode)
            {
                throw new InvalidOperationException("activation code cannot be set in state " + State + ".");
            }
            _ac = value;
        }
    }
    public ISecurityPrincipal NewPrincipal { get; private set; } = null;
    public string Password
    {
        get => _password;
        set
        {
            // Same rule as ActivationCode, but the gate is the CanSetPassword state.
            if (State is not CanSetPassword)
            {
                throw new InvalidOperationException("password cannot be set in state " + State + ".");
            }
            _password = value;
        }
    }
    /// <summary>
    /// These three flags read the reasons and methods captured from the last Status, so they are
    /// read only after a Status has been processed; the lists start null.
    /// </summary>
    public bool AcceptActivationCode => _reasons.OfType<ActivationCodeRequiredReason>().Any();
    public bool CertificateIssue => _reasons.OfType<CertificateIssueReason>().Any();
    public bool AcceptPassword => _options.OfType<PasswordMethod>().Any();

    private string _ac = null;
    private string _password = null;
    private List<SecurityReason> _reasons = null;
    private List<SecurityMethod> _options = null;

    public ECAProtocolAnonymous(IServiceProvider principal)
        : base(principal, 0)
    {
    }

    protected override object StartOverride()
    {
        // In AnonymousActivation or AnonymousPassword the caller has answered a prompt, so
        // starting again sends the follow-up Request. Any other state uses the base start logic.
        if (State is AnonymousActivation or AnonymousPassword)
        {
            return SendRequest();
        }
        return base.StartOverride();
    }

    protected override object ProcessOverride(object m)
    {
        // process status.
        if(State is AnonymousRequestSent or AnonymousFirstRequest)
        {
            if(m is Status status)
            {
                return ProcessStatus(status);
            }            
        }

        // process ticket.
        if(State is AnonymousPublishWait)
        {
            if(m is Ticket ticket)
            {
                return ProcessTicket(ticket);
            }
        }
        // fall to base.
        return base.ProcessOverride(m);
    }

    protected override object OnChallengeReceived()
    {
        return SendInitialRequest();
    }

    private object SendInitialRequest()
    {
        // perform request.
        Alpha = CreateEphemeral();
        var elements = new Element[]
        {
            new EmailSubscriberElement(){Name = SubscriberName},
            new AnonymousAlphaElement(){RawData = Alpha.RawData}
        };
        // With RequestedClass set, the Request carries three elements (email subscriber, alpha,
        // requested class); otherwise it carries two.
        if(RequestedClass != null)
        {
            elements = elements.Concat(new RequestedClassElement[]
            { 
               new RequestedClassElement() { ClassIdentifier = RequestedClass }
            }).ToArray();
        }
        var req = Construct(typeof(Request), elements.ToArray());
        SetState(new AnonymousFirstRequest());
        return req;
    }

    private object SendRequest()
    {
        var args = new List<object>();
        // Only AnonymousPassword sends the password; every other state sends the activation code,
        // even if it is still null.
        if (State is AnonymousPassword)
        {
            args.Add(new CredentialElement() { Password = Password });
        }
        else
        {
            args.Add(new ActivationCodeElement() { ActivationCode = ActivationCode });
        }
        var req = Construct(typeof(Request), args.ToArray());
        SetState(new AnonymousRequestSent());
        return req;
    }

    private object ProcessStatus(Status status)
    {
        // validation.
        Validate(status.Elements);
        // Each Status replaces the earlier lists. So a repeated ActivationCodeRequiredReason after
        // a rejected code leads back to AnonymousActivation for another attempt.
        _reasons = ValidatedElements.OfType<SecurityReason>().ToList();
        _options = ValidatedElements.OfType<SecurityMethod>().ToList();

        // process.
        SetState(new AnonymousResponseProcess());
        // The checks run in priority order: password method, then activation-code reason, then
        // certificate issue. For example, a Status holding both PasswordMethod and
        // CertificateIssueReason asks for a password. Returning null sends nothing and waits for
        // the caller.
        if (AcceptPassword)
        {
            SetState(new AnonymousPassword());
            return null;
        }
        else if (AcceptActivationCode)
        {
            SetState(new AnonymousActivation());
            return null;
        }
        else if (CertificateIssue)
        {
            SetState(new AnonymousReceiveCertificate());
            // receive a certificate.
            var cert = ValidatedElements.GetElement<IssuedCertificateElement>();
            var completion = ValidatedElements.GetElement<ImplicitCertificateCompletionValue>();
            // install certificate.
            NewPrincipal = this.GetService<IPrincipalCertificates>().InstallCertificate(cert.EncodedCertificate, Alpha, completion.RawData);
            // publish.
            var publish = Construct(typeof(Publish), new CertificateElement(NewPrincipal.GetEncodedCertificate()));
            SetState(new AnonymousPublishWait());
            return publish;
        }

        // no path available.
        throw new SecurityProtocolException("unhandled situation, reasons " + _reasons.ToSeparatorList() + ", options " + _options.ToSeparatorList() 
            + ".");
    }

    private object ProcessTicket(Ticket ticket)
    {
        // The ticket's content is not examined; its arrival alone completes the flow.
        SetState(new AnonymousReady());

        return null;
    }
}
