using DRATAVEL.SQL;
using System.Threading.Tasks;

namespace DRATAVEL.Jobs.Policies
{
    /// <summary>
    /// Calls to the DRATAVEL Database, collecting all content that has a
    /// applicable retention policy associated.
    /// </summary>
    class PolicyCollect : ICUBE4453Job
    {
        /// <summary>
        /// Runs synchronously; the returned task is already complete.
        /// </summary>
        public Task Execute(JobContext jc)
        {
            jc.Database.RetentionCollect(jc.Status.SubjectID);
            return Task.FromResult(0);
        }
    }
}
