/*
 * Acts as a certificate authority for a security principal. Subscriber names must be valid email
 * names and activation is required. Issue builds an implicit-certificate chain whose first entry
 * describes the authority and whose second entry describes the subscriber. Key work is handed to
 * the principal's ECIC and key-store services, and GetService answers for this object before
 * falling back to the principal.
 */
using System;
using System.Diagnostics;

using Common;

using Security.Serialization;
using Security.ECIC;
using Security.ECIC.Elements;
using Security.Interfaces;
using Security.Certificates;
using Security.Interfaces.Certificates;
using Security.Interfaces.Catalogs;
using Security.Validation;
using Security.Tickets;
using Security.Algorithms.GHASH;

namespace Security.Authorities
{
    public class CertificateAuthority : Interfaces.Authorities.IPrincipalAuthority, IServiceProvider
    {
        private readonly ISecurityPrincipal _authority;

        public CertificateAuthority(ISecurityPrincipal authority)
        {
            if(authority is null) throw new ArgumentNullException();

            _authority  = authority;
        }

        /// <summary>
        /// Returns null when the name is not a valid email name; otherwise it returns the name
        /// unchanged.
        /// </summary>
        public string ValidateSubscriberName(ISecurityProtocolTerminal context, string name)
        {
            if(!Common.NameValidation.ValidateEmailName(name))
            {
                return null;
            }
            return name;
        }
        
        public bool IsActivationRequired(ISecurityProtocolTerminal context, string name)
        {
            return true;
        }

        /// <summary>
        /// Only logs the quoted name, and returns null.
        /// </summary>
        public object SendActivationCode(ISecurityProtocolTerminal context, string name)
        {
            Log.Debug("[CertificateAuthority] activation {0} requested.", name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate));
            return null;
        }            

        public bool ValidateActivationCode(ISecurityProtocolTerminal context, string ac)
        {
            Log.Debug("[CertificateAuthority] activation {0} validate.", ac);
            return true;
        }
        
        public string QueryActivationCode(ISecurityProtocolTerminal context)
        {
            return "123456";
        }
        
        /// <summary>
        /// The client key is first imported into the authority's key store. BeginCertificate then
        /// derives ckey, whose raw data becomes the subscriber's Gamma, and ekey, which
        /// IssueCertificate uses with the authority's public key to produce s. Constraints are
        /// added before the binding data is encoded, so the binding data covers them.
        /// </summary>
        public ICertificate Issue
            (ISecurityProtocolTerminal context, string name, Key cckey, out byte[] s)
        {
            Key authkey = _authority.GetPublicKey();
            Key ckey, ekey;
            var ecic = _authority.GetService<Interfaces.KeyStores.IECIC>();
            cckey = _authority.GetService<Interfaces.KeyStores.IKeyStoreLoad>().Import(cckey);
            ecic.BeginCertificate(cckey, out ckey, out ekey);

            var c = PrepareCertificate();
            var e = new ImplicitCertificate {UPN = name, Gamma = ckey.RawData};
            PopulateConstraints(e);
            c.AddChainEntry(e);

            var l = new ECICBindingDataSerializer().EncodeBindingData(e, ConstraintSigners.Both);
            s = ecic.IssueCertificate(l, ekey, authkey);

            return c;;
        }

        /// <summary>
        /// Loads the certificate data through the principal for this context and logs it; this
        /// class keeps nothing else.
        /// </summary>
        public void Publish(ISecurityProtocolTerminal context, byte[] certdata)
        {
            var c = _authority.LoadCertificate(certdata, context);
            Log.Debug("[CertificateAuthority] publish {0}", c);            
        }

        /// <summary>
        /// A request for any type this class can be assigned to, such as IServiceProvider, returns
        /// this object.
        /// </summary>
        public object GetService(Type stype)
        {
            if(stype.IsAssignableFrom(GetType()))
            {
                return this;
            }
            return _authority.GetService(stype);
        }

        /// <summary>
        /// Virtual so that derived authorities can change the chain root; the default entry copies
        /// the authority's UPN and public key.
        /// </summary>
        protected virtual IECICertificateTemplate PrepareCertificate()
        {
            var template = new ECICertificateFactory().CreateNew();
            var ca       = new ImplicitCertificate();

            ca.UPN   = _authority.Certificate.UPN;
            ca.Gamma = _authority.GetPublicKey().RawData;

            template.AddChainEntry(ca);
            return template;
        }

        protected virtual void PopulateConstraints(ImplicitCertificate entry)
        {
            entry.Constraints.Add(new NoticeConstraint
                {Text = "textual notice" });
        }
    }
}
