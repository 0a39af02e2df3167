/*
 * Transmission status message of type 0x0101 carrying a status code, reason text, a list of
 * adapter addresses and a session number; ToString shows sender, recipient and code.
 */
using System.Collections.Generic;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Logical.Messages;


    public class TransmissionStatusMessage : Message
    {
        public const ushort TypeID = 0x0101;

        public string ReasonText;
        
        public TransmissionStatusCode StatusCode;

        public List<NetworkAddress> AdapterList;
        public long Session;



        public TransmissionStatusMessage()
        {
        }

        public override string ToString()
        {
            return $"TSM({this.Sender.ToPrintableString()},{this.Recipient.ToPrintableString()},{this.StatusCode.ToString()})";
        }
    }
