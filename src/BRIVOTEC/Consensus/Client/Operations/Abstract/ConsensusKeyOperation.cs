/*
 * Base for operations bound to one consensus key, which the constructor requires to be non-null,
 * throwing ArgumentNullException otherwise.
 */
using System;

using BRIVOTEC.Consensus.Data;

namespace BRIVOTEC.Consensus.Client.Operations.Abstract
    {
    public abstract class ConsensusKeyOperation : Operation
        {
        public ConsensusKey Key { get; }

        protected ConsensusKeyOperation(ConsensusKey key)
            {
            Key = key ?? throw new ArgumentNullException(nameof(key));
            }
        }
    }
