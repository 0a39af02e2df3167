/*
 * Two-step exchange for key-based operations: obtain a master list for the key, then query its
 * first member. The first Transact moves from Initial to WaitForMaster, whose entry sends an
 * insert request. A master message in that state is stored and moves the operation to Mastered,
 * whose entry sends the query. The query response is stored and passed to OnQueryComplete, which
 * by default ends in QueryCompleted, a success state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Common;

using BRIVOTEC.Consensus.Client.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Diagnostics;
using BRIVOTEC.Network;
using BRIVOTEC.Security;
using DRATAVEL.Data;

namespace BRIVOTEC.Consensus.Client.Operations.Abstract
    {
    public abstract class MasteredOperation : ConsensusKeyOperation
        {
        protected static readonly List<AttachResult> NoAttachments = new List<AttachResult>();

        protected MasterMessage Master { get; private set; }

        protected MasterList MasterList => Master?.List;

        public QueryMessage QueryResponse { get; private set; }

        public MasteredOperation(ConsensusKey key) : base(key)
            {
            }

        protected override void EnterState(StateBase sold, StateBase snew)
            {
            base.EnterState(sold, snew);
            if (snew is WaitForMaster) { this.Send(CreateInsert()); return; }
            if (snew is Mastered) { OnEnterMastered(); return; }
            }

        protected virtual void OnEnterMastered()
            {
            Send(CreateQuery());
            }

        protected virtual InsertRequest CreateInsert()
            {
            return new InsertRequest()
                {
                Key = Key
                };
            }

        protected virtual QueryMessage CreateQuery()
            {
            // Needs a master list with at least one member; First throws on an empty list, and
            // since this runs inside OnTransact, Transact catches the exception and fails the
            // operation.
            return new QueryMessage()
                {
                Recipient = MasterList.Members.First(),
                Timestamp = TimestampFactory.GetNextTimestamp(),
                Key = MasterList.ConsensusKey
                };
            }

        /// <summary>
        /// Only the first Transact starts the exchange; later calls leave the state alone.
        /// </summary>
        protected override void OnTransactBefore()
            {
            if (State is Initial) { SetState(new WaitForMaster()); }
            }

        protected override void OnTransact(Message message)
            {
            if (message is MasterMessage mastermessage)
                {
                // A repeated master message after mastering is ignored silently, and in any other
                // state it is only logged, never treated as a failure.
                if (State is WaitForMaster)
                    {
                    this.Master = mastermessage;
                    SetState(new Mastered());
                    return;
                    }
                else if (State is Mastered) { return; }
                else
                    {
                    this.Warning(this.ShowWarnings, "W5237-10: CUBE master message [" + message + "] not expected in state [" + State + "].");
                    return;
                    }
                }
            // A query message counts as the response only in Mastered; otherwise it falls through
            // to the base handler and is logged as unused.
            if (State is Mastered mastered && message is QueryMessage queryresponse)
                {
                QueryResponse = queryresponse;
                Trace(this.ShowVerbose, "M5205-20: CUBE operation " + OperationName + " response to QUERY for " + Key.To20String() + ":", QueryResponse.ToDebugString());
                OnQueryComplete(mastered, queryresponse);
                return;
                }
            base.OnTransact(message);
            }

        protected override void Dispose(Boolean disposing)
            {
            base.Dispose(disposing);
            }

        /// <summary>
        /// Derived classes override this to inspect the response and choose the next state.
        /// </summary>
        protected virtual void OnQueryComplete(Mastered mastered, QueryMessage queryresponse)
            {
            SetState(new QueryCompleted());
            }

        protected class WaitForMaster : StateBase
            {
            }

        protected class Mastered : StateBase
            {
            }

        protected class QueryCompleted : Succeeded
            {
            }
        }
    }
