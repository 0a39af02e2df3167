/*
 * Decodes the X.509 key-usage bit string into seven boolean flags. The first content byte is
 * skipped, and the second holds the flags with the most significant bit first.
 */
namespace Security.X509.Extensions
{
    public class KeyUsageExtension: EncodedExtension
    {
        public override global::Serialization.BER.ObjectIdentifier ID => Security.X500.ObjectIdentifiers.KeyUsageExtension;

        public bool DigitalSignature { get; set; }
        public bool NonRepudiation { get; set; }
        public bool KeyEncipherment { get; set; }
        public bool DataEncipherment { get; set; }
        public bool KeyAgreement { get; set; }
        public bool CertSign { get; set; }
        public bool CRLSign { get; set; }
        protected override void ReadNode()
        {
            // Content longer than two bytes throws NotImplementedException. Byte 1 carries the
            // flags.
            var bytes = Node.Value;
            if(bytes.Length > 2)
            {
                throw new System.NotImplementedException();
            }
            int flags = bytes[1];
            // Bit n is tested with the mask 0x80 >> n, so bit 0 is the most significant. For
            // example, flags 0xA0 sets DigitalSignature (0x80) and KeyEncipherment (0x20).
            for(int bit = 0; bit < 7; bit++)
            {
                if((flags & (0x80 >> bit)) != 0)
                {
                    // The bit positions follow the X.509 KeyUsage order: digitalSignature,
                    // nonRepudiation, keyEncipherment, dataEncipherment, keyAgreement,
                    // keyCertSign, cRLSign. Flags are only ever set to true here, never cleared.
                    switch(bit)
                    {
                        case 0:
                            DigitalSignature = true;
                            break;
                        case 1:
                            NonRepudiation = true;
                            break;
                        case 2:
                            KeyEncipherment = true;
                            break;
                        case 3:
                            DataEncipherment = true;
                            break;
                        case 4:
                            KeyAgreement = true;
                            break;
                        case 5:
                            CertSign = true;
                            break;
                        case 6:
                            CRLSign = true;
                            break;
                    }
                }
            }
        }

        protected override void WriteNode()
        {
            throw new System.NotImplementedException();
        }
    }
}
