/*
 * Collects accept and reject votes from address validation handlers for one public key on one
 * network.
 */
using System;
using BRIVOTEC.Security;

namespace BRIVOTEC.Network.Logical.Data;

    public class AddressValidationEventArgs : EventArgs
    {
        /// <summary>
        /// Needs at least one Accept and no Reject: a single reject among any number of accepts, or
        /// no votes at all, gives false.
        /// </summary>
        public bool IsAccepted => (this._rejectcount == 0 && 0 < this._acceptcount);

        public string NetworkName {get;}
        public CubeNetPublicKeyInfo PublicKey {get;}
        private int _rejectcount;
        private int _acceptcount;

        public AddressValidationEventArgs(CubeNetPublicKeyInfo key, string networkname)
        {
            PublicKey = key;
            NetworkName = networkname;
        }

        public void Reject()
        {
            this._rejectcount++;
        }

        public void Accept()
        {
            this._acceptcount++;
        }
    }
