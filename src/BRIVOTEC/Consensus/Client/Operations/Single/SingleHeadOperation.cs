/*
 * Checks whether a stream key has any record. Once mastered, it sends the base query, changed to
 * ask for locator content in the backward direction, and sets Result to whether the reply held any
 * content locator before succeeding.
 */
using System.Linq;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Client.Operations.Single;

public class SingleHeadOperation : MasteredOperation
    {
    public override string OperationName => "SINGLE-HEAD";

    /// <summary>
    /// Set to true after a record has been successfully queried,
    /// otherwise false.
    /// </summary>
    public bool Result { get; private set; }

    public SingleHeadOperation(ConsensusKey key) : base(key)
        {
        }

    protected override QueryMessage CreateQuery()
        {
        QueryMessage m = base.CreateQuery();

        m.Parameters = new QueryParameters();
        m.Parameters.ContentType = LocatorContentType;
        m.Parameters.Direction = QueryDirection.Backward;

        return m;
        }

    protected override void OnQueryComplete(Mastered mastered, QueryMessage? queryresponse)
        {
        // An empty locator list still succeeds, with Result set to false.
        Result = ExtractContentLocators(queryresponse!).Any();
        SetState(new Succeeded());
        }
    }
