/*
 * Top of a write context tree for one input change set. It holds the owner and the input set, and
 * creates an output set that starts as a header copy of the input. Nested contexts forward
 * ScheduleTransfer to their Root, so every transfer scheduled anywhere in the tree collects in
 * this root's list.
 */
using DORLERIA.Changes;
using Common;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Extensions;
using System;
using System.Collections.Generic;

namespace DORLERIA.Namespaces
{
   internal class WriteContextRoot : WriteContext, IWriteContextRoot
   {
      private readonly List<StreamContentTransfer> _transfers;
      private readonly ChangeSet _input;
      private ChangeSet _output;

      public override IDirectedStreamOwner Owner { get; }
      public IEnumerable<StreamContentTransfer> Transfers { get => _transfers; }
      public override ChangeSet InputChangeSet { get => _input; }
      public override ChangeSet OutputChangeSet { get => _output; }

      public override IChangeContainer Input { get => _input; }
      public override IChangeContainer InputContainer { get => _input; }
      public override IChangeContainer Output { get => _output; }
      public override IChangeContainer OutputContainer { get => _output; }

      public WriteContextRoot(IDirectedStreamOwner owner, ChangeSet cset, WriteOptions options)
         : base(options)
      {
         // M4483-13: require ownership of the operation so we can
         //  assign streams to the appropriate repositories
         Owner = owner ?? throw new ArgumentNullException();

         // O4292-06: create empty transfer list
         _transfers = new List<StreamContentTransfer>();

         _input = cset ?? throw new ArgumentNullException();
         // Only the header is copied; elements are added to this output as nested contexts are
         // disposed.
         _output = cset.CloneHeader();

         // Must run after _output is assigned, since it reads and may replace it.
         AssignChangeTimeIf();
      }

      protected override void ScheduleTransfer(StreamContentTransfer transfer)
      {
         // Ends the forwarding chain: the transfer is stored instead of being passed further up.
         _transfers.Add(transfer);
      }

      private void AssignChangeTimeIf()
      {
         // An existing change time is kept; only a missing one receives a unique time.
         if (_output.ChangeTime.HasValue == false)
            _output = _output.WithChangeTime(UniqueTimeSource.GetUniqueTime());
      }
   }
}
