/*
 * Detaches publications that were written earlier. Callers collect results with WithPublications,
 * then Begin runs Work in the background. Work groups the results with GetBuckets and writes a
 * "detach" action for each bucket to the repository named by that bucket's binding. Per-bucket
 * exceptions and bindings marked Failed are gathered and logged as one aggregate warning instead
 * of being thrown.
 */
using DORLERIA.Publications.Abstract;
using DORLERIA.Publications.Data;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using Security.Context;

namespace DORLERIA.Publications;

public class DetachTask : PublisherTask<PublicationResultCollection>
{
    private readonly List<PublicationResult> _tobedetached;

    /// <summary>
    /// No base repository is set; each bucket resolves its own service from its binding's URI.
    /// </summary>
    public DetachTask(ISecurityContext security)
        : base(security, null)
    {
        _tobedetached = [];
    }

    /// <summary>
    /// Results are appended and duplicates are kept; grouping is left to GetBuckets. This can be
    /// called several times before Begin.
    /// </summary>
    public DetachTask WithPublications(IEnumerable<PublicationResult> results)
    {
        _tobedetached.AddRange(results);
        return this;
    }

    public override void Begin()
    {
        Work().ContinueWith(t =>
        {
            SetComplete(t.Exception);
        });
    }

    private async Task Work()
    {
        var results = new List<PublicationResult>();
        var errors = new List<Exception>();

        foreach (var bucket in _tobedetached.GetBuckets().ToArray())
        {
            try
            {
                // A bucket that throws is logged and skipped, so later buckets still run, but it
                // adds no entry to Result.Results.
                results.Add(await WorkOnBucket(bucket));
            }
            catch (Exception ex)
            {
                Warning(true, "W4513-14: DORLERIA task DETACH error: " + ex.Message, ex);
                errors.Add(ex);
            }
        }

        Result.Results = results;

        // Writes that succeed can still report failed bindings, and these are counted as errors
        // with a fallback message.
        var resultErrors = Result.Results.SelectMany(r => r.Bindings).Where(b => PublicationBindingDisposition.Failed == b.Disposition);
        errors.AddRange(resultErrors.Select(b => new ApplicationException(b.ErrorMessage ?? "E4531-19: detach binding failed.")));

        // Errors are only logged, so Work completes normally and SetComplete receives null.
        if (errors.Any())
        {
            var exception = new AggregateException("E4513-13: DORLERIA task DETACH had errors:", errors);
            Warning(true, "E4513-13: DORLERIA task DETACH had errors:", exception);
        }
    }

    private async Task<PublicationResult> WorkOnBucket(PublicationResultBucket bucket)
    {
        // The content key, index and type are copied from the original publication, and the
        // binding's anchor key is added, so the repository can identify what to detach.
        var cpwp = new PublicationWriteParameters
        {
            Anchors = new[] { bucket.Binding.AnchorKey }.ToList(),
            ContentType = bucket.Publication.ContentType,
            AttachmentIndex = bucket.Publication.Index,
            ContentKey = bucket.Publication.ContentKey,
            Action = "detach"
        };

        return await GetPublicationService(bucket.Binding.RepositoryURI).Write(cpwp);
    }
}
