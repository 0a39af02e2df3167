using DRATAVEL.Data;
using DRATAVEL.Jobs;
using DRATAVEL.SQL.Abstract;
using Common;
using System;
using System.Threading.Tasks;

namespace DRATAVEL.Replication.Jobs
{
    /// <summary>
    /// Copies the current database's replication records into one backup, identified by the job's
    /// SubjectID.
    /// </summary>
    internal class BackupReplicationJob : ICUBE4453Job
    {
        public async Task Execute(JobContext jc)
        {
            int backupid = jc.Status.SubjectID;
            IDatabaseConnectionSource cs = (IDatabaseConnectionSource)jc.Database;

			// Obtain some information about our current, specific, replication target.
			//
			BackupStatus bs = jc.Database.BackupInquiry(backupid, null);

            // Any failure while opening or writing marks this backup Failed instead of letting the
            // job throw.
            try
            {
				// The backup medium is located through the MediaURI from the inquiry above.
				IStorageBackupFile bup = await BackupFileManager.OpenFile(bs.MediaURI, null);

				// Transfer replication records from current database to this backup.
				//
				await BackupOperations.Backup(cs.ConnectionFactory, bup, default(int?));

				// Reported Active only after the whole transfer has finished without an exception.
				jc.Database.BackupReport(backupid, BackupDisposition.Active, null);
			} catch(Exception exc) {
				// Log an error for later analysis.
				//
				Log.CreateWarning().WithHeader($"W4715-09: CUBE backup replication error: {exc.Message}")
								   .WithExceptionData(exc).Submit();

				// Deactivate backup if there were any errors.
				//
				jc.Database.BackupReport(backupid, BackupDisposition.Failed, exc);
			}
        }
    }
}
