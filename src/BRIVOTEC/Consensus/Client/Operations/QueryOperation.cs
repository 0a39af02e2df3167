/*
 * Queries the consensus key through the mastered-operation base, and every query it builds carries
 * this operation's QueryParameters. Direction and Fetch read and write straight through to the
 * current parameters object, while ContentType can only be read. Fetch defaults to 3, and
 * assigning null to Parameters throws.
 */
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Exceptions;
using BRIVOTEC.Network;
using DRATAVEL.Data;
using System;
using ExceptionExtensions = Common.ExceptionExtensions;


namespace BRIVOTEC.Consensus.Client.Operations
{
    public class QueryOperation : Abstract.MasteredOperation
    {
        private QueryParameters _parameters;

        public string ContentType
        {
            get => Parameters.ContentType;
        }

        public QueryDirection Direction
        {
            get => Parameters.Direction;
            set => Parameters.Direction = value;
        }

        public int Fetch
        {
            get => Parameters.Fetch;
            set => Parameters.Fetch = value;
        }

        public override string OperationName
        {
            get => "QUERY";
        }

        public QueryParameters Parameters
        {
            get => _parameters;
            set => SetParameters(value);
        }

        public QueryOperation(ConsensusKey key) : base(key)
        {
            // The parameters object must exist before Fetch is set, since the Fetch setter writes
            // into it.
            _parameters = new();
            Fetch = 3;
        }

        protected override Messages.QueryMessage CreateQuery()
        {
            var query = base.CreateQuery();
            // The query carries the parameters object itself, not a copy of its values.
            query.Parameters = Parameters;
            return query;
        }

        private void SetParameters(QueryParameters value)
        {
            // Throws ArgumentNullException without a parameter name, and the current parameters
            // stay unchanged.
            value = value ?? throw new ArgumentNullException();
            _parameters = value;
        }
    }
}
