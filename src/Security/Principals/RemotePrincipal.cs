/*
 * Represents a principal whose key store sits behind an IRemotePrincipalTerminal and is opened
 * lazily. The first read of KeyID or Name, or a request for a key store service or
 * ICertificateKey, moves the state from Initial to Opening. Entering Opening calls the remote
 * host, validates the certificate it returns and moves to Opened. Key store services come back as
 * proxies bound to the handle the host returned. Certificate loading is passed to the parent
 * device principal.
 */
namespace Security.Principals;

using System;
using Common;
using Security.ECAP;
using Security.Interfaces;
using Security.Interfaces.Principals;
using Security.Interfaces.KeyStores;
using Security.Interfaces.Certificates;
using Security.Serialization;
using Security.Exceptions;

public partial class RemotePrincipal : ISecurityPrincipal, IServiceProvider, ISecurityProtocolClientFactory, IPrincipalCertificates
{
    private abstract class State
    {
        public override string ToString()
        {
            return GetType().Name;
        }
    }
    private class Initial : State { }
    private class Opening : State { }
    private class Opened : State { }

    private ISecurityPrincipal _parent;
    private IRemotePrincipalTerminal _terminal;
    private ICertificate _certificate;
    private State _state;
    private string _handle;
    private string _namerequested;
    
    public string KeyID
    {
        get
        {
            ValidateConnection();
            return _certificate.KeyID;
        }
    }

    public string Name
    {
        get
        {
            ValidateConnection();
            return _certificate.QualifiedName;
        }
    }

    /// <summary>
    /// Certificate does not trigger opening, so it stays null until another member has opened the
    /// connection.
    /// </summary>
    public ICertificate Certificate => _certificate;

    public RemotePrincipal(ISecurityPrincipal deviceprincipal, 
        IRemotePrincipalTerminal terminal, string namerequested = null)
    {
        _parent = deviceprincipal;
        _terminal = terminal;
        _namerequested = namerequested;
        _state = new Initial();
        _handle = null;
    }

    private void Trace(string format, params object[] args)
    {
        Log.Debug("[RemotePrincipal] " + format, args);
    }

    public object GetService(Type stype)
    {
        // Key store interfaces and ICertificateKey open the connection first. Any type this class
        // can be assigned to returns the principal itself, and anything else returns null.
        if(typeof(IKeyStoreService).IsAssignableFrom(stype))
        {
            ValidateConnection();
            return KeyStoreServiceSerializerFactory.CreateProxy(_terminal, _handle, stype);
        }        
        else if(stype == typeof(ICertificateKey))
        {
            ValidateConnection();
            return _certificate.GetService(stype);
        }
        else if(stype.IsAssignableFrom(GetType()))
        {
            return this;
        }

        return null;
    }

    public ISecurityPrincipal LoadCertificate(byte[] encoded, object context)
    {
        return _parent.LoadCertificate(encoded, context);
    }

    private void ValidateConnection()
    {
        // Only Initial triggers an open. If Open throws, the state stays Opening, so later calls
        // do not try again and _handle and _certificate stay unset.
        if(_state is Initial)
        {
            SetState(new Opening());
        }
    }    
    private void Open()
    {
        try
        {
            // open remote principal.
            var host = (IRemotePrincipalHost)KeyStoreServiceSerializerFactory.CreateProxy(
                _terminal, null, typeof(IRemotePrincipalHost));
            _handle = host.Open(_namerequested, out var encodedcert);
            // receive certificate and validate it.
            var remoteCertificate = CertificateFactory.LoadCertificate(encodedcert, null);
            // The certificate is validated with this principal as context before it is stored, so
            // a certificate that fails validation is never kept.
            remoteCertificate.Validate(this);
            _certificate = remoteCertificate;
            // open so we can proceed.
            SetState(new Opened());
        }
        catch(Exception ex)
        {
            throw new RemotePrincipalException("failed to open remote principal.", ex);
        }
    }

    private void SetState(State snew)
    {
        Trace("state {0} -> {1}", _state, snew);
        _state = snew;

        // Entering Opening runs Open synchronously inside the state change, after the transition
        // has been traced.
        if(_state is Opening)
        {
            Open();
        }
    }

    public ISecurityProtocolTerminal CreateClient()
    {
        var fac = new ECAProtocolFactory();
        return fac.CreateClient(this);
    }
}
