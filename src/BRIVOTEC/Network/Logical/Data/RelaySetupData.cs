/*
 * Mutable holder for a network destination name and an access token's bytes.
 */
namespace BRIVOTEC.Network.Logical.Data;

public class RelaySetupData
    {
        public string NetworkDestination;
        public byte[] AccessToken;


        public RelaySetupData()
        {

        }

    }
