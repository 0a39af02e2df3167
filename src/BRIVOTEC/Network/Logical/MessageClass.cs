/*
 * Maps a message to its MessageType. A RelayMessage carries its own type, while every other
 * message class is resolved by reading its public static TypeID field through reflection. The
 * result is cached per class in a locked dictionary, so reflection runs only once for each class
 * that resolves.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Security;
using System.Reflection;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Logical.Messages;
using BRIVOTEC.Network.Physical;
using Common;

namespace BRIVOTEC.Network.Logical
{
    public static class MessageClass
    {
        /// <summary>
        /// Only successful lookups are stored, so a class without a usable TypeID is examined
        /// again, warned about and rejected on every call.
        /// </summary>
        private readonly static Dictionary<Type, MessageType> _typemap = new Dictionary<Type, MessageType>();

        public static bool ShouldTransmissionStatusBeSent(this Message message)
        {
            // False only for TransmissionStatusMessage and its subclasses.
            return !(message is TransmissionStatusMessage);
        }
        public static MessageType GetMessageType(this Message message)
        {
            MessageType mtid;
            RelayMessage relaymessage = message as RelayMessage;
            // Checked first, so a relay message reports the type it carries rather than its own
            // class's TypeID.
            if (relaymessage != null)
            {
                mtid = relaymessage.Type;
            }
            else {
                mtid = GetMessageType(message.GetType());
            }
            return mtid;
        }
        public static MessageType GetMessageType(Type messagetype)
        {
            MessageType result;
            lock (_typemap)
            {
                if (!_typemap.TryGetValue(messagetype, out result))
                {
                    FieldInfo fieldinfo = messagetype.GetField("TypeID", BindingFlags.Static | BindingFlags.Public);
                    ushort mtid;
                    object value = null;
                    if (fieldinfo != null)
                    {
                        value = fieldinfo.GetValue(null);
                    }
                    // The boxed value must be exactly a ushort; a missing field or one of another
                    // type, such as int, ends in a logged warning and NotSupportedException.
                    if (value is ushort)
                    {
                        mtid = (ushort)value;
                        result = new MessageType() { TypeID = mtid };

                        _typemap.Add(messagetype, result);
                    }
                    else
                    {
                        string message = "E3966-06: message class [" + messagetype.Name + "] does not have a [TypeID].";
                        Log.CreateWarning()
                            .WithHeader(message)
                            .Submit();
                        throw new NotSupportedException(message);
                    }
                }
            }
            return result;
        }
    }
}
