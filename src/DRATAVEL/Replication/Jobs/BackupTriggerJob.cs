/*
 * Scheduled job that reads the backup listing, keeps backups whose disposition is Active, and
 * schedules one job of type "BackupReplicationJob" per backup, with its BackupID as SubjectID. All
 * work is synchronous, so the returned task is already complete.
 */
using DRATAVEL.Data;
using DRATAVEL.Jobs;
using Common;
using System.Linq;
using System.Threading.Tasks;

namespace DRATAVEL.Replication.Jobs
{
    public class BackupTriggerJob : ICUBE4453Job
    {
		/// <summary>
		/// Static, so every instance shares it; each Execute sets it to true when that run found no
		/// Active backups and to false otherwise.
		/// </summary>
		public static bool NoActiveJobs { get; private set; }

        public Task Execute(JobContext jc)
        {
            var active = jc.Database.BackupListing()
                              .Where(s => s.Disposition == BackupDisposition.Active)
                              .ToList();

            if (!active.Any())
            {
                if(!NoActiveJobs)
                {
                    NoActiveJobs = true;
                }

            } else
            {
                NoActiveJobs = false;
            }

            foreach (var backup in active)
            {
                jc.Database.JobSchedule(new JobParameters
                {
                    SubjectID = backup.BackupID,
                    JobType = "BackupReplicationJob"
                });
            }

            return Task.FromResult(0);
        }
    }
}
