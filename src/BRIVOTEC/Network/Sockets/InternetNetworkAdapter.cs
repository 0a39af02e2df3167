/*
 * Extends the local adapter with published endpoint strings, a lazily built service resolver and
 * protected socket connectors. Entering the Ready state queues an SR_Start event, whose handler
 * starts the resolver only if the adapter is still Ready. Publish bind events carrying a string or
 * an IPEndPoint are recorded in a locked set, which GetPublicEndpoints merges with the base
 * endpoints. Connectors are wrapped in ProtectedSocketConnector whenever a Security object is
 * present.
 */
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Diagnostics;
using System;

namespace BRIVOTEC.Network.Sockets
{
   using Common;
   using Common.Stateful;
   using Logical.Data;

   using Abstract;
   using Network.Abstract;
   using Logical;
   using Services;
   /// <summary>
   /// INetworkAdapter
   /// </summary>
   public class InternetNetworkAdapter
      : LocalNetworkAdapter
   {
      #region InternetNetworkAdapter: constructor

      /// <summary>
      /// Registers the SR_Start handler; the resolver itself is not built here.
      /// </summary>
      public InternetNetworkAdapter()
         : base()
      {
         _uris =
            new HashSet<string>();

         // Creation is deferred to the first Resolver access, so LocalAddress is read for the tag
         // at that moment rather than at construction.
         _resolver = new Lazy<ServiceResolver>
            (CreateServiceResolver);

         this.AddHandler<SR_Start>
         (
            ProcessResolverStart
         );
      }
      #endregion

      #region InternetNetworkAdapter: INetworkAdapter implementation

      /// <summary>
      /// Always true, so whether connectors are protected depends only on Security being non-null.
      /// </summary>
      public bool
         EnableSecurity
         => true;
      public ServiceResolver
         Resolver
         => _resolver.Value;

      #endregion

      #region InternetNetworkAdapter: internal

      /// <summary>
      /// Appending a null string adds nothing, so a null Tag gives "InternetAdapter" and a Tag of
      /// "x" gives "InternetAdapter(x)".
      /// </summary>
      public override string ToString()
         => "InternetAdapter"
            + ( Tag != null ? "("+Tag+")" : null );

      private ServiceResolver CreateServiceResolver()
      {
         var resolver =
            new ServiceDispatcher( this )
            {
               Tag = LocalAddress.ToPrintableString()
            };

         Trace( ShowConnection,
            "M4062-09: service resolver [" + resolver + "] created." );

         return resolver;
      }

      private class SR_Start
         : EventBase
      {
      }

      protected override void OnEnterState(StateBase snew)
      {
         base.OnEnterState(snew);

         if( snew is Ready )
         {
            // Starting is queued rather than done inline, so ProcessResolverStart rechecks the
            // state in case the adapter left Ready before the event ran.
            this.QueueEvent<SR_Start>( new SR_Start( ) );
         }
      }

      private void ProcessResolverStart(SR_Start e)
      {
         if( State is Ready )
         {
            Resolver.Start();
         }
      }

      /// <summary>
      /// Gets the service object of the specified type.
      /// </summary>
      public override object GetService( Type stype )
      {
         object value;
         // Both service types are served by the resolver, so either request forces its creation.
         if( stype == typeof( IServiceCatalog ) )
         {
            value = Resolver.Catalog;
         }
         else if( stype == typeof( IServiceDispatcher ) )
         {
            value = Resolver;
         }
         else
         {
            value = base.GetService( stype );
         }
         return value;
      }

      protected override bool BindHandler(BindEvent e)
      {
         bool handled = false;

         // A duplicate URI makes the Add return false, so handled stays false and the event also
         // goes to the base handler.
         if(e.Action == BindAction.Publish )
         {
            var uri = e.Argument as string;
            if(uri != null)
            {
               handled
                  = BindPublishUri( uri );
            }
            else
            {
               var ep = e.Argument as IPEndPoint;
               if( ep != null)
               {
                  handled
                     = BindPublishIPEndpoint( ep );
               }
            }
         }
         if(!handled)
         {
            return base.BindHandler(e);
         }
         // The result tells whether the bind event is left queued; a publication is done at
         // once, so the event completes now.
         return false;
      }
      private bool BindPublishIPEndpoint(IPEndPoint ep)
      {
         // The endpoint is stored as "tcp:" followed by its text form, sharing the same set as
         // plain URIs.
         return BindPublishUri("tcp:" + ep);
      }
      private bool BindPublishUri(string text )
      {
         bool bound;
         // GetPublicEndpoints reads the same set, so both access it under this lock.
         lock(_uris)
         {
            bound = _uris.Add(text);

            Trace( ShowVerbose,
               "U4030-05: adapter ["
                  + this
                  + "] public endpoint "
                  + text.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)
                  + " was added." );
         }
         return bound;
      }
      protected override IEnumerable<string>
         GetPublicEndpoints()
      {
         // Copied into a new list so callers enumerate a snapshot outside the lock.
         var results
            = new List<string>(
               base.GetPublicEndpoints());

         lock(_uris)
         {
            results.AddRange(_uris);
         }
         return results;
      }

      protected override IConnector CreateIncomingConnector
      (
         TcpClient c, bool secure
      )
      {
         // A secure incoming connection with no Security object throws instead of falling back to
         // an unprotected connector.
         if( secure )
         {
            if( EnableSecurity && Security != null )
            {
               return new ProtectedSocketConnector
               (
                  this, Security, c
               );
            }
            throw new NotSupportedException
            (
               "E4867-10: adapter security not enabled."
            );
         }
         return base.CreateIncomingConnector(c, secure);
      }
      protected override IConnector
         CreateOutgoingConnector(IPEndPoint ep)
      {
         // Outgoing connections have no secure flag; they are protected whenever Security is set,
         // otherwise the base connector is used.
         if( EnableSecurity && Security != null )
         {
            return new ProtectedSocketConnector
            (
               this, Security, ep
            );
         }
         return base
            .CreateOutgoingConnector(ep);
      }
      #endregion

      #region InternetNetworkAdapter: internals
      private readonly Lazy<ServiceResolver>
         _resolver;

      private readonly HashSet<string>
         _uris;
      #endregion
   }
}
