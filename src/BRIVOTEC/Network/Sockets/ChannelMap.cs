using System;
using System.Collections.Generic;

using Common;

using BRIVOTEC.Network.Sockets.Abstract;
using BRIVOTEC.Diagnostics;

namespace BRIVOTEC.Network.Sockets
{
   /// <summary>
   /// Represents a mapping of logical channel identifiers to logical channel
   /// instances.
   /// </summary>
   internal class ChannelMap
   {
      #region ChannelMap: constructor

      public ChannelMap( IChannelContext parent )
      {
         Parent = parent;

         // Incoming channels are keyed by the remote channel number and outgoing channels by the
         // local one, so the two maps can hold the same number without clashing.
         _inmap = new Dictionary< ushort, IncomingLogicalChannel >( );
         _outmap = new Dictionary< ushort, OutgoingLogicalChannel >( );

         // Numbers freed by Release are queued here and handed out again before any new number is
         // taken from the counter.
         _idlechannels = new Queue< ushort >( );
      }

      #endregion
      #region ChannelMap: properties

      protected IChannelContext Parent
      { get; }
      #endregion

      #region ChannelMap: internal

      private readonly object _syncroot = new object( );
      public string
         DebugTag;

      protected bool
         ShowVerbose => ClassTrace.IsTraceEnabled
            ( typeof( ConnectorChannelMapTraceFlag ) );

      public override string ToString( )
         => $"{GetType( ).Name}({DebugTag})";
      private void Trace
         ( bool condition, string message )
      {
         if( condition )
         {
            Log.Create( LogSeverity.pimp )
               .WithHeader( "[{0,-30}] {1}", this, message )
               .Submit( );
         }
      }
      #endregion

      #region ChannelMap: implementation

      /// <summary>
      /// The number is allocated and the channel is registered under one lock, so two callers can
      /// never receive the same number.
      /// </summary>
      public OutgoingLogicalChannel AllocateOutgoing(IMessageSendContext context)
      {
         lock(_syncroot)
         {
            var scn
               = AllocateChannelNumber( );

            // The remote number starts at zero, which means the peer has not yet assigned its own
            // number for this channel.
            var channel =
               new OutgoingLogicalChannel( Parent, scn, 0, context );

            _outmap.Add(scn, channel);

            Trace( ShowVerbose,
               "M3968-17: channel [" + channel + "] allocated outgoing." );

            return channel;
         }
      }

      /// <summary>
      /// Look up an <see cref="IncomingLogicalChannel"/> by SCN.
      /// </summary>
      /// <param name="scn">The SCN to retrieve.</param>
      /// <param name="createif">
      /// <c>true</c> to allocate a new instance; or <c>false</c> to return null.
      /// </param>
      /// <returns>
      /// An <see cref="IncomingLogicalChannel"/> instance with the specified SCN.
      /// </returns>
      public LogicalChannel LookupIncoming( ushort scn, bool createif )
      {
         IncomingLogicalChannel channel;
         lock( _syncroot )
         {
            // The non-short-circuit '&' still runs TryGetValue when createif is false, so an
            // existing channel is returned either way and null comes back only when the number is
            // absent.
            if(! _inmap.TryGetValue( scn, out channel ) & createif )
            {
               channel
                  = new IncomingLogicalChannel( Parent, 0, scn );

               _inmap.Add( scn, channel );
            }
         }
         return channel;
      }
      /// <summary>
      /// Look up an <see cref="OutgoingLogicalChannel"/> by RCN.
      /// </summary>
      /// <param name="rcn">The RCN to retrieve.</param>
      /// <returns>
      /// An <see cref="OutgoingLogicalChannel"/> instance with the specified RCN, if present.
      /// Otherwise, returns null.
      /// </returns>
      public LogicalChannel LookupOutgoing( ushort rcn )
      {
         OutgoingLogicalChannel channel;
         lock( _syncroot )
         {
            _outmap.TryGetValue( rcn, out channel );
         }
         return channel;
      }
      /// <summary>
      /// Remove a <see cref="LogicalChannel"/> instance from the table.
      /// </summary>
      /// <param name="channel">The instance to remove.</param>
      public void Release( LogicalChannel channel)
      {
         lock( _syncroot )
         {
            if( channel is IncomingLogicalChannel )
            {
               // A remote number of zero was never entered in the incoming map, so there is
               // nothing to remove.
               if( channel.RCN != 0 )
               {
                  _inmap.Remove( channel.RCN );
               }
            }
            else
            {
               var outgoing
                  = channel as OutgoingLogicalChannel;

               if( outgoing != null )
               {
                  if( channel.SCN != 0 )
                  {
                     // The number goes back to the idle queue only when it was actually removed,
                     // so releasing a channel twice cannot queue the same number twice and later
                     // hand it to two channels.
                     if( _outmap.Remove( channel.SCN ) )
                     {
                        _idlechannels.Enqueue( channel.SCN );
                     }
                  }
               }
            }
            Trace( ShowVerbose,
               "M3968-16: channel [" + channel + "] released." );
         }
         // Dispose runs after the lock is released, so a channel's own cleanup cannot run while
         // the map's lock is held.
         channel.Dispose( );
      }

      #endregion

      #region ChannelMap: data
      private readonly Queue<ushort>
         _idlechannels;

      private readonly Dictionary<ushort, OutgoingLogicalChannel>
         _outmap;

      private readonly Dictionary<ushort,IncomingLogicalChannel>
         _inmap;

      private ushort
         _lastcn;
      #endregion

      /// <summary>
      /// The caller must hold _syncroot. Idle numbers come first. For example, after 1, 2 and 3 are
      /// allocated and 2 is released, the next call returns 2 and the one after that returns 4. The
      /// counter is a ushort, so after 65535 the pre-increment wraps to 0.
      /// </summary>
      private ushort AllocateChannelNumber()
      {
         return ( 0 < _idlechannels.Count ) ?

            _idlechannels.Dequeue() : ++
               _lastcn;
      }
   }
}
