/*
 * Security provider that takes a sequence number from ObjectNumberFactory on construction and
 * appends it to the base ToString output, so instances can be told apart.
 */
using System.Security.Cryptography;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using Serialization.BER;
using Common;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Security.X4036
{
    [ObjectFactory(0)]
    public class X4036SecurityProvider
        : CubeNetSecurityProvider
    {
        public int ID { get; }

        public X4036SecurityProvider()
        {
            ID = ObjectNumberFactory.GetNextID();
        }

        public override string ToString() => base.ToString() + "(" + ID + ")";
    }
}
