using Common;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Client.Operations.Single;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Diagnostics;
using DRATAVEL.Data;
using System.Linq;
using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Client.Operations
{
    /// <summary>
    /// Runs one single-stream HEAD per input key in parallel. Output collects only the keys whose
    /// sub-operation reported success.
    /// </summary>
    public class HeadOperation : MultiMasteredOperation<SingleHeadOperation>
    {
        public StreamKeySet Input { get; }
        public override string OperationName => "HEAD";
        public StreamKeySet Output { get; }

        protected override bool ShowVerbose => base.ShowVerbose || ClassTrace.IsTraceEnabled(typeof(ContingentHEADOperationTraceFlag));

        public HeadOperation(StreamKeySet argument)
        {
            this.Input = argument;
            this.Output = new StreamKeySet();
        }

        protected override void OnTransactBefore()
        {
            switch (this.State)
            {
                case Initial _: // create all sub-operations
                    var operations = Input.StreamKeys.Select(CreateOperation).ToList();
                    // Operations are added as pending and then flushed, because enqueuing while
                    // already running would not launch them.
                    AddPending(operations); // all enqueued vs pending, as enqueue while already running will not launch
                    FlushPending(); // running operations that will be launched immediately
                    break;
                default:
                    break;
            }
        }
        protected override void OnCompleted()
        {
            base.OnCompleted();
            Trace(ShowVerbose, $"M5246-05: CUBE operation HEAD results:", Input.ToDebugString(), Output.ToDebugString());
        }

        private SingleHeadOperation CreateOperation(byte[] streamkey)
        {
            var result = new SingleHeadOperation(ConsensusKeyFactory.FromBytes(streamkey)) // one operation per stream
            {
                Security = Security
            };

            // The handler is attached before launch so no completion is missed.
            result.Completed += (s, e) => this.OnSingleCompleted(result);
            return result;
        }

        private void OnSingleCompleted(SingleHeadOperation result)
        {
            if(result.Result)
                lock (_syncroot)
                {
                    // output will consist of all streams from which GETs were successful
                    this.Output.WithStreamKey(result.Key.Bytes); // do not confuse "input vs output" in X.Store protocol: input resource means "response/data from the host"; output resource means "request to the host"; X.Client eliminates confusion by naming these differently
                }
        }
    }
}
