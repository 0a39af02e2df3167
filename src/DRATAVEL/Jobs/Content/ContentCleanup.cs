/*
 * Runs one physical content deletion as a job. It looks up the content by the job's SubjectID,
 * then refuses if the content is missing or still has retentions. Otherwise it deletes the content
 * through the dispatcher's LSR and reports a LocalCacheDeleted event with the LSR's physical
 * location. Any failure is logged as a warning and rethrown. All work runs synchronously, and a
 * completed task is returned.
 */
using DRATAVEL.Data;
using DRATAVEL.Security;
using Common;
using System;
using System.Threading.Tasks;

namespace DRATAVEL.Jobs.Content
{
    /// <summary>
    /// Physical delete of content. Reported when the content
    /// is actually deleted. 
    /// </summary>
    class ContentCleanup : ICUBE4453Job
    {
        public Task Execute(JobContext jc)
        {
            try
            {
                var content = jc.Database.ContentInfo(jc.Status.SubjectID, null);
                if (content != null)
                {
                    /*
                     * Check that no retentions are in place 
                     */
                    if(0 < content.Retentions?.Count)
                    {
                        throw new InvalidOperationException("E4918-13: retentions exist.");
                    }

                    // Deletion comes before the report, so the report is written only if Delete
                    // returns without throwing.
                    jc.Dispatcher.LSR.Delete(content.ContentKey);

                    jc.Database.ContentReport(content.ContentKey,ContentEventCode.LocalCacheDeleted,
                        containeruri: jc.Dispatcher.LSR.PhysicalLocation);
                }
                else
                {
                    throw new ArgumentException($"E4917-03: content ID {jc.Status.SubjectID} not found.");
                }
            }
            catch(Exception e)
            {
                Log.CreateWarning().WithHeader("W4917-04: CUBE content cleanup error:",e).Submit();
                // The rethrow happens synchronously inside Execute, so the job manager's try
                // around Execute catches it and stores its summary as the job's ErrorMessage.
                throw e.PreserveStackTrace();
            }

            return Task.FromResult(0);
        }
    }
}
