/*
 * Attaches one set of AttachParameters to the entry under a consensus key by way of its master
 * list. The mastered base runs a query, shaped here to fetch one entry backward. When the query
 * completes, OnQueryComplete moves to Attaching, and entering that state sends an AttachMessage to
 * the first master-list member. The matching response is stored and ends the operation in
 * Succeeded. The parameters are read through a lazy value, so the request and any insert use the
 * parameters given at construction.
 */
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Physical;
using BRIVOTEC.Security;
using BRIVOTEC.Security.Abstract;
using BRIVOTEC.Security.Data;
using BRIVOTEC.Security.P4759;
using BRIVOTEC.Storage.Data;
using BRIVOTEC.Storage.Serialization;
using DRATAVEL;
using DRATAVEL.Data;
using System;
using System.Linq;

namespace BRIVOTEC.Consensus.Client.Operations
{
    public class AttachOperation : MasteredOperation
    {
        private AttachParameters _givenparameters;
        /// <summary>
        /// Evaluated on first use through ValidateToBeAttached, which hands back _givenparameters
        /// as given.
        /// </summary>
        private readonly System.Lazy<AttachParameters> _tobeattached;

        /// <summary>
        /// Changes only through WithAction; the four-argument constructor sets ActionCode on the
        /// parameters but leaves this property at its default.
        /// </summary>
        public AttachAction Action { get; private set; }
        public AttachMessage AttachResponse { get; private set; }

        public AttachmentKind Kind { get; }
        public override string OperationName => "ATTACH";
        protected AttachParameters ToBeAttached => _tobeattached.Value;

        private AttachOperation(ConsensusKey key)
            : base(key)
        {
            _tobeattached = new System.Lazy<AttachParameters>(ValidateToBeAttached);
            // Kind is fixed here, and Persisted is the one kind OnQueryComplete accepts.
            this.Kind = AttachmentKind.Persisted;
        }

        public AttachOperation(ConsensusKey key, AttachParameters parameters)
            : this(key)
        {
            _givenparameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
        }

        public AttachOperation(ConsensusKey key, string contenttype, string index, byte[] content)
            : this(key)
        {
            _givenparameters = new AttachParameters()
            {
                ActionCode = AttachAction.Attach,
                ContentType = contenttype,
                Index = index,
                Content = content
            };
        }

        protected override bool ShowIO => base.ShowIO;

        /// <summary>
        /// Records the action on the operation and on the given parameters, and returns this for
        /// chaining. The attach request is built from those parameters when Attaching is entered.
        /// </summary>
        public AttachOperation WithAction(AttachAction action)
        {
            this.Action = action;
            _givenparameters.ActionCode = action;
            return this;
        }

        private AttachParameters ValidateToBeAttached()
        {
            return _givenparameters;
        }

        protected override void EnterState(Operation.StateBase sold, Operation.StateBase snew)
        {
            base.EnterState(sold, snew);

            switch (snew)
            {
                case Attaching _:
                    SendAttachRequest();
                    break;
                default:
                    break;
            }
        }

        protected override InsertRequest CreateInsert()
        {
            var insert = base.CreateInsert();
            if (this.Kind == AttachmentKind.MasterList)
                insert.Attachments = new[] { ToBeAttached};
            return insert;
        }


        /// <summary>
        /// Asks for one result (Fetch = 1) in backward direction, replacing whatever parameters the
        /// base query carried.
        /// </summary>
        protected override QueryMessage CreateQuery()
        {
            QueryParameters qp = new()
            {
                Direction = QueryDirection.Backward,
                Fetch=1
            };

            var query = base.CreateQuery();
            query.Parameters = qp;
            return query;
        }
        protected override void OnQueryComplete(MasteredOperation.Mastered mastered, QueryMessage queryresponse)
        {
            switch (this.Kind)
            {
                case AttachmentKind.Persisted:
                    SetState(new Attaching());
                    break;
                default:
                    throw new NotSupportedException($"E4769-15: CUBE operation ATTACH kind not supported.");
            }
        }
        /// <summary>
        /// This handler consumes only an AttachMessage that is a response and arrives while in
        /// Attaching; every other message, including requests, falls through to the base handler.
        /// </summary>
        protected override void OnTransact(Message message)
        {
            switch (this.State)
            {
                case Attaching:
                    switch (message)
                    {
                        case AttachMessage attach when attach.IsResponse:
                            this.AttachResponse = attach;
                            this.SetState(new Succeeded());
                            return;
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
            base.OnTransact(message);
        }

        private void SendAttachRequest()
        {
            // The recipient is the first master-list member; an empty member list makes First
            // throw InvalidOperationException.
            var attach = new AttachMessage
            {
                Recipient = this.MasterList.Members.First(),
                Radicals = new[] { this.ToBeAttached}.ToList(),
                Key = this.Key,
            };
            this.Send(attach);
        }
            private class Attaching : Operation.StateBase { }
        }

    }
