/*
 * Adds TLS to the HTTP connection context. A start event in the Starting state moves to a
 * handshake state and begins asynchronous server authentication over the current IO stream.
 * Completion is re-queued as an event so it runs in the context's event loop. Success swaps the IO
 * stream for the SslStream, marks the context secure and queues a StartEvent; failures become
 * TerminalErrorEvents wrapping ServerSecurityException. Client certificates are judged by the
 * server's validation method, and an accepted result's security context is kept for
 * IHttpContextSecurity.
 */
using System;
using System.Net.Sockets;
using M = Common.ObjectDebugFormatter;
using Common;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Common.Statistics;
using Communication.Exceptions;
using Communication.Interfaces.HTTP;
using Communication.Server.HTTP.Abstract;
using Communication.Server.HTTP.Data;

namespace Communication.Server.HTTP.Implementation.Context
{
/// <summary>
/// Security aspect.
/// </summary>
public abstract class HttpContext070Security : HttpContext062Receiving , IHttpContextSecurity
{
    /// <summary>
    /// Set only after a successful handshake and read through IsSecure.
    /// </summary>
    private bool _secured = false;

    /// <summary>
    /// Created over the pre-switch IO stream in SecurityBegin and disposed in Cleanup.
    /// </summary>
    private SslStream _ssl;

    /// <summary>
    /// Filled only from an accepted client certificate validation; it stays null when no
    /// certificate was presented or the certificate was rejected.
    /// </summary>
    private object _securitycontext = null;

    public override bool IsSecure { get { return _secured; } }

    protected HttpContext070Security()
    {
        AddHandler<SecurityStartEvent>(ProcessSecurityStart);
        AddHandler<SecurityCompleteEvent>(ProcessSecurityComplete);
    }

    private void ProcessSecurityStart(SecurityStartEvent e)
    {
        // Only a context still in Starting may begin a handshake, so a repeated or late start
        // event is reported as unhandled instead of creating a second SslStream.
        if (State is Starting)
        {
            SetState(new SecurityHandshake());
            SecurityBegin();
        }
        else ReportUnhandledEvent(e);
    }

    private void ProcessSecurityComplete(SecurityCompleteEvent e)
    {
        if (State is SecurityHandshake)
        {
            SecurityEnd(e.AR);
        }
        else ReportUnhandledEvent(e);
    }

    protected override void Cleanup()
    {
        // The SslStream was created with leaveInnerStreamOpen false, so disposing it also closes
        // the network stream it wraps, before base cleanup runs.
        _ssl?.Dispose();
        _ssl = null;

        base.Cleanup();
    }

    /// <summary>
    /// Begin authentication asynchronously in server mode.
    /// </summary>
    private void SecurityBegin()
    {
        // validate execution flow ...

        ValidateEventProcessing(true);

        // create security performance event ...

        PerformanceEvent perfevent = CreatePerformanceEvent("SecurityHandshake");

        // call begin method ...

        try
            {
                // get server certificate ...
                
                SslProtocols protocols = S.Protocols;

                // Passed as clientCertificateRequired, so when it is true the client is asked for
                // a certificate, which ValidateClientCertificate then judges.
                bool clientcertificate = S.RequireClientCertificate;

                // The same lookup is repeated by SelectServerCertificate when the SslStream asks
                // for a local certificate.
                X509Certificate2 certificate = S.GetServerCertificate(this);

                // create ssl stream at lowest level ...

                _ssl = new SslStream(IO, false, new RemoteCertificateValidationCallback(ValidateClientCertificate), new LocalCertificateSelectionCallback(SelectServerCertificate));

                // begin authentication about stream ...

                _ssl.BeginAuthenticateAsServer(certificate, clientcertificate, protocols, false, SecurityComplete, perfevent);

                // Ownership of the performance event passes to the async call through its state
                // argument. Nulling it keeps the finally block from disposing it, and SecurityEnd
                // disposes it instead.
                perfevent = null;
            }

        // exception handling ...

        catch (Exception e)
            {
                // register error ...

                PerformanceEventAddKey(perfevent, "SecurityError");

                // post security error event ...

                QueueEvent(new TerminalErrorEvent(new ServerSecurityException("E2283-01: HTTP server authentication error.", e)));
            }
        finally
            {
                // dispose performance event ...

                perfevent?.Dispose();
            }
    }

    /// <summary>
    /// Carries the handshake's IAsyncResult from the callback thread into the event loop.
    /// </summary>
    private class SecurityCompleteEvent : HttpContextEventBase
    {
        public readonly IAsyncResult AR;

        public SecurityCompleteEvent(IAsyncResult ar) { AR = ar; }
    }

    private void SecurityComplete(IAsyncResult ar)
    {
        QueueEvent(new SecurityCompleteEvent(ar)); // <-- this will ensure context/module lock will be acquired by the execution loop ...
    }

    /// <summary>
    /// Finishes the handshake inside the event loop and recovers the performance event from the
    /// async state set in SecurityBegin.
    /// </summary>
    private void SecurityEnd(IAsyncResult ar)
    {
        // validate execution flow ...

        ValidateEventProcessing(true);

        // retrieve performance event ...

        PerformanceEvent perfevent = (PerformanceEvent)ar.AsyncState;

        // Any failure, including EndAuthenticateAsServer rejecting the handshake, is optionally
        // logged, wrapped and queued as a terminal error, and the state stays at
        // SecurityHandshake.
        try
            {
                // complete io ...

                _ssl.EndAuthenticateAsServer(ar);

                // trace certificate ...

                X509Certificate2 certificate = _ssl.RemoteCertificate as X509Certificate2;

                // A null remote certificate means the client sent none, which
                // ValidateClientCertificate accepts.
                if ( certificate != null ) TraceDebug( false , "M4686-07: client certificate " + certificate.Subject.Quote() + "." );

                // switch to secure stream ...

                SwitchToIOStream(_ssl);

                // flag context ...

                _secured = true;

                // change state ...

                SetState(new SecurityEstablished());

                // trigger start event ...

                QueueEvent(new StartEvent());
            }

        // exception handling ...

        catch (Exception e)
			{
                // log problem ...

                if ( ShowWarnings )
                {
                    Log.CreateWarning().WithHeader("W2950-02: HTTP context [" + ID.ToString() + "] security error [" + e.GetType().Name + "] protocols [" + S.Protocols.ToString() + "]:").WithExceptionData(e).Submit();
                }

                // register error ...

                e = new ServerSecurityException("E2283-02: HTTP server authentication error (remote " + Client.Client.RemoteEndPoint?.ToString() + ").", e); 

                // queue stage error event ...

                QueueEvent(new TerminalErrorEvent(e));

                // register performance error ...

                PerformanceEventAddKey(perfevent, "SecurityError");
			}
        finally
            {
                // Disposed on both success and failure, so the event handed over in SecurityBegin
                // is released exactly once.
                perfevent?.Dispose();
            }
    }

    // implementation ...

    object IHttpContextSecurity.SecurityContext { get { return _securitycontext; } }

    /// <summary>
    /// Local certificate selection callback: it ignores the offered collection and the client
    /// hints, returns the server's certificate for this context and traces those hints.
    /// </summary>
    private X509Certificate SelectServerCertificate( object sender , string targetHost , X509CertificateCollection localCertificates , X509Certificate remoteCertificate , string [] acceptableIssuers )
    {
        X509Certificate2 certificate = S.GetServerCertificate( this );

        TraceDebug( ShowCertificates , "M4686-05: selected server certificate " + certificate.Subject.Quote() + "." , M.ToDebugString( new { targetHost , remoteName = remoteCertificate?.Subject , acceptableIssuers } ) );

        return certificate ;
    }

    /// <summary>
    /// Remote certificate validation callback run by SslStream during the handshake;
    /// sslPolicyErrors is not consulted, so the decision rests with the server's
    /// ValidateClientCertificate.
    /// </summary>
    private bool ValidateClientCertificate( object sender , X509Certificate certificate , X509Chain chain , SslPolicyErrors sslPolicyErrors )
    {
        bool accepted ;

        // A missing client certificate returns true, so a client that presents none is not
        // rejected here.
        if ( certificate != null )
        {
            // trace certificate ...

            TraceDebug( ShowCertificates , "M5005-04: certificate " + certificate.Subject.Quote() + " validate ..." );

            // preprare validation paramers ...

            CertificateValidationParameters parameters = new CertificateValidationParameters();
            
            parameters.Certificate = certificate ;
            parameters.Chain = chain ;
            
            // validate certificate and save security context ...

            CertificateValidationResult result = S.ValidateClientCertificate( parameters );

            // A null result becomes a default result whose Accepted is false, so the certificate
            // is rejected.
            result = result ?? new CertificateValidationResult(); // <-- avoid null references ...

            if ( ( accepted = result.Accepted ) )
            {
                TraceDebug( ShowCertificates , "M4689-11: certificate " + certificate.Subject.Quote() + " accepted ..." );
                
                // Only an accepted certificate stores its security context, and a later accepted
                // validation would overwrite it.
                _securitycontext = result.SecurityContext ;
            }
            else Warning( ShowWarnings , "E4686-11: client certificate was not accepted." );
        }
        else accepted = true ;

        return accepted ;
    }

    /// <summary>
    /// Securtiy handshake state marker.
    /// </summary>
    private class SecurityHandshake : IoState { }
}
}
