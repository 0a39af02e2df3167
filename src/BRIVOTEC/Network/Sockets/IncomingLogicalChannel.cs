using System;
using System.Collections.Generic;
using System.Linq;

using Common;
using Common.Collections;

using BRIVOTEC.Network.Physical.Elements;
using BRIVOTEC.Network.Sockets.Abstract;
using BRIVOTEC.Network.Physical;

namespace BRIVOTEC.Network.Sockets
{
   /// <summary>
   /// Represents a message stream (or channel) that receives requested messages.
   /// </summary>
   /// <remarks>
   /// This class instance is allocated by a <see cref="ChannelMap"/>
   /// instance.
   /// <para/>
   /// This class implements data management and window flow control.
   /// <para/>
   /// It is the responsibility of the enclosing agent to initialize
   /// a new instance of this class when each new resource request
   /// is handled by the local agent implementation where the 'resource'
   /// is defined to mean 'to create a response'.
   /// 
   /// The enclosing agent and/or derived classes will implement
   /// specific protocol operations.
   /// 
   /// The incoming channel instance is allocated to receive uniform resource
   /// name (URN) requests. This class implementation will receive the
   /// requested data resource messages and transmit them to the
   /// remote (or requesting local) agent.
   /// </remarks>
   internal class IncomingLogicalChannel
      : LogicalChannel
   {
      #region IncomingLogicalChannel: constructor

      public IncomingLogicalChannel
      (
         IChannelContext context,
         ushort scn,
         ushort rcn
      )
         : base
         (
            context, scn, rcn,
            false
         )
      {
         // The ordered set keeps the order in which messages were added and holds each relay
         // message only once.
         _messages
            = new OrderedSet<
               RelayMessage >( );
      }

      #endregion
      #region IncomingLogicalChannel: internals

      private readonly object
         _syncroot = new object();

      public bool
         IsAckPending
      { get; private set; }

      public bool
         IsClosed
      { get; set; }

      protected IEnumerable<
         RelayMessage>
            Messages
            => _messages;

      /// <summary>
      /// This set records which messages already have the buffer handler attached, so a message is
      /// never subscribed twice and Dispose can detach every subscription.
      /// </summary>
      private HashSet<RelayMessage>
         _subscribed;

      private OrderedSet<RelayMessage>
         _messages;

      /// <inheritdoc/>
      protected override void Dispose(bool disposing)
      {
         lock(_syncroot)
         {
            // The handlers are detached so that a message body that outlives this channel will not
            // call back into a disposed channel.
            if(_subscribed != null)
            {
               foreach(var relay in _subscribed)
               {
                  relay
                     .Body.OnBufferAvailable
                     -= OnBufferAvailable;
               }
            }
         }
         base.Dispose( disposing );
      }

      public void MessageAdd( RelayMessage relay)
      {
         lock( _syncroot )
         {
            // Append relay message instance to ordered collection
            //
            _messages.Add( relay );

            // Update adapter relay of accessible buffer space size
            //
            UpdateBufferAvailable( );
         }
      }
      public void WriteData(byte[] data, int offset, int length)
      {
         RelayMessage[]
            messages;

         // Delivery payload fragment to matched messages
         // of type 'ResourceResponse'.
         //
         lock( _syncroot )
         {
            // The messages are copied under the lock, and NetworkWrite then runs outside it, so a
            // body's write can raise OnBufferAvailable without being called while the lock is
            // held.
            messages
               = Messages.ToArray( );
         }
         foreach(var message in messages )
         {
            message.Body.NetworkWrite
               (
                  data, offset, length
               );
         }
         lock( _syncroot )
         {
            // Some of the bytes may be consumed, i.e., parsed by
            // data element managers. However, network relay thinks
            // it sent 'byte' count. Will return count as initialized.
            //
            BytesReceived += length;

            // Update adapter relay of accessible buffer space size
            //
            UpdateBufferAvailable( );
         }
      }

      /// <summary>
      /// Create a <see cref="DataAck"/> instance based
      /// on the current transmit window accessible buffer
      /// length.
      /// </summary>
      /// <returns>
      /// A <see cref="DataAck"/> instance, if successful;
      /// or <c>null</c> otherwise.
      /// </returns>
      /// <remarks>
      /// When a data element manager returns a other than zero
      /// length buffer size, then the current request processing
      /// sequence may pead an acknowledgement message with updated
      /// data buffer size.
      /// <para/>
      /// The task is done, if the <see cref="LogicalChannel.IsFinal"/>
      /// variable is true. Otherwise, the moment when an acknowledgement
      /// is sent is unspecified.
      /// </remarks>
      public DataAck WriteAck()
      {
         lock(_syncroot)
         {
            // When messages remain, the window is the smallest buffer among them. For example,
            // buffers of 4096, 1024 and 8192 give an acknowledgement of 1024.
            int ab =
               UpdateBufferAvailable();

            // A final channel never sends another acknowledgement and leaves nothing pending.
            if(IsFinal)
            {
               IsAckPending = false;
               return null;
            }
            if(0 < ab)
            {
               IsAckPending = false;
               return new DataAck(ab);
            }
            // With a window of zero, no acknowledgement goes out now. IsAckPending lets the
            // enclosing context send one after OnBufferAvailable reports that space has opened.
            IsAckPending = true;
            return null;
         }
      }
      public void WriteFinal()
      {
         Message[] messages;
         lock( _syncroot )
         {
            messages =
               Messages.ToArray();

            // IsFinal is set before the set is cleared, so a later UpdateBufferAvailable with no
            // messages does not log the unexpected-empty restraint.
            IsFinal = true;
            _messages.Clear( );
         }
         foreach(RelayMessage message in messages)
         {
            // Bodies are flushed outside the lock, working on the snapshot taken before the clear.
            message.Body.Flush( );
         }
      }

      /// <summary>
      /// The caller must hold _syncroot. An empty message set always reports zero available.
      /// </summary>
      private int UpdateBufferAvailable()
      {
         if( 0 < _messages.Count )
         {
            // Update buffer size to minimimum of all
            // message element managers in the collection.
            //
            BufferAvailable = Messages
               .Min(m => m.Body.BufferAvailable);

            // Subscribe for buffer availability change messages
            // when zero.
            //
            if( BufferAvailable == 0 )
            {
               SubscribeDataAvailable( );
            }
         }
         else
         {
            if(! IsFinal)
            {
               Log.Restraint
               (
                  "R5203-06: unexpected: message(s) unavailable."
               );
            }
            BufferAvailable = 0;
         }
         return BufferAvailable;
      }
      private void SubscribeDataAvailable()
      {
         _subscribed
            = _subscribed ?? new HashSet<RelayMessage>( );

         foreach(var message in Messages)
         {
            if( _subscribed.Add( message ) )
            {
               message.Body.OnBufferAvailable
                  += OnBufferAvailable;
            }
         }
      }
      /// <summary>
      /// This only notifies the context, which is expected to call WriteAck again to get the
      /// updated window.
      /// </summary>
      private void OnBufferAvailable
         ( object sender, EventArgs args )
      {
         Context.OnBufferAvailable( this );
      }

      #endregion
   }
}
