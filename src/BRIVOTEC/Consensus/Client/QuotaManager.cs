/*
 * Provides a QuotaManager whose Register method takes a QuotaPromise and, as written, keeps no
 * state and does nothing with it.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;

namespace BRIVOTEC.Consensus.Client
{
    public class QuotaManager
    {
        public QuotaManager()
        {
        }

        public void Register(QuotaPromise promise)
        {
        }
    }
}
