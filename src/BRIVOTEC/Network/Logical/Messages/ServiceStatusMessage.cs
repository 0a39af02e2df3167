/*
 * Service status message of type 0x0102 carrying a status code and an optional error text;
 * ToString prints direction, sender, recipient and code.
 */
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Logical.Messages
{
    public class ServiceStatusMessage: Message
    {
        public const ushort TypeID = 0x0102;
        public ServiceStatusCode StatusCode;
        public string ErrorMessage;

        public ServiceStatusMessage()
        {

        }


        public override string ToString()
        {
            return $"SSM({(this.IsRequest ? "Q" : "R")},{this.Sender.ToPrintableString()},{this.Recipient.ToPrintableString()},{this.StatusCode.ToString()})";
        }
    }
}
