/*
 * Keeps a process-wide singleton map from 16-bit message type ids to serializer types, which
 * TranslateIncoming consults to decide whether a relay message can be deserialized. Construction
 * pre-registers three status message types with NetworkMessageSerializer, and all access to the
 * map is under a lock.
 */
using System;
using System.Collections.Generic;

using BRIVOTEC.Network.Logical.Serialization;

namespace BRIVOTEC.Network.Logical
{
	public class MessageTypeRegistry
	{
		public static MessageTypeRegistry Instance { get; }
		
		static MessageTypeRegistry()
		{
			Instance = new MessageTypeRegistry();
		}
		
		private readonly Dictionary<UInt16, Type> _typeidmap = new Dictionary<UInt16, Type>();

		private MessageTypeRegistry()
		{
			Register(typeof(BRIVOTEC.Network.Logical.Messages.NetworkStatusMessage), typeof(NetworkMessageSerializer));
			Register(typeof(BRIVOTEC.Network.Logical.Messages.TransmissionStatusMessage), typeof(NetworkMessageSerializer));
			Register(typeof(BRIVOTEC.Network.Logical.Messages.ServiceStatusMessage), typeof(NetworkMessageSerializer));
		}
		
		public void Register(Type messagetype, Type serializertype)
		{
			Register(MessageClass.GetMessageType(messagetype).TypeID, serializertype);
		}
		
		/// <summary>
		/// Registering an id that is already present is silently ignored, so the first registration
		/// wins.
		/// </summary>
		public void Register(UInt16 typeid, Type serializertype)
		{
			lock (_typeidmap)
			{
				if (!_typeidmap.ContainsKey(typeid))
				{
					_typeidmap.Add(typeid, serializertype);
				}
			}
		}

		/// <summary>
		/// Returns null for an unknown id.
		/// </summary>
		public Type Lookup(UInt16 typeid)
		{
			Type serializertype;
			
			lock (_typeidmap)
			{
				_typeidmap.TryGetValue(typeid, out serializertype);
			}

			return serializertype;
		}
	}
}
