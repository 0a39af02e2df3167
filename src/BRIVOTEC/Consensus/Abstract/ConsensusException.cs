/*
 * Abstract base for consensus-layer exceptions that passes only a message through to Exception.
 */
using System;

namespace BRIVOTEC.Consensus.Abstract
    {
    public abstract class ConsensusException : Exception
        {
        protected ConsensusException(string message) : base(message)
            {
            }
        }
    }
