using System;
using System.Collections.Generic;
using System.Diagnostics;
using DORLERIA.Changes;
using Common;
using DORLERIA.Content;
using DORLERIA.Content.Streams;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using DORLERIA.Extensions;

namespace DORLERIA.Namespaces
{
   /// <summary>
   /// One node of a nested write: wraps the incoming change, builds the matching output change, and
   /// on dispose hands queued notifications and the finished output to the root and parent.
   /// </summary>
   internal class WriteContext : IWriteContext, IDisposable
   {
      private List<Notification> _notifications;
      private readonly Change _inputchange;

      public virtual IDirectedStreamOwner Owner { get => Root.Owner; }

      public WriteContext Parent { get; }
      public WriteContext Root { get; }
      public IEnumerable<Notification> Notifications { get => _notifications; }

      public string Name { get => InputChange.Name; }
      public IEnumerable<string> Path { get => GetPath(); }
      public WriteOptions Options { get; }

      /// <summary>
      /// Root is depth 0, so a child of the root is 1; Trace indents two spaces per level.
      /// </summary>
      public int NestingDepth { get => Parent != null ? Parent.NestingDepth + 1 : 0; }
      public string PathString { get => PathOperations.CombineNames(Path); }
      public ITransferContext TransferContext { get => Options.TransferContext as ITransferContext; }

      #region IWriteContext

      public virtual IChangeContainer Input { get => _inputchange; }
      /// <summary>
      /// Only valid below the root, where Parent is set; the root class overrides this.
      /// </summary>
      public virtual IChangeContainer InputContainer { get => Parent.Input; }
      public virtual ChangeSet InputChangeSet { get => Root.InputChangeSet; }
      public Change InputChange { get => _inputchange; }

      public virtual IChangeContainer Output { get => OutputChange; }
      public virtual ChangeSet OutputChangeSet { get => Root.OutputChangeSet; }
      public virtual IChangeContainer OutputContainer { get => Parent.Output; }
      public Change OutputChange { get; private set; }
      public ChangeDisposition OutputDisposition { get => OutputChange.Disposition; }

      #endregion

      #region Protected Internal Interface

      /// <summary>
      /// Root-only constructor: Root points at itself, so the forwarding properties above must be
      /// overridden by the root type or they would recurse forever.
      /// </summary>
      protected WriteContext(WriteOptions options)
      {
         Options = options ?? new WriteOptions();
         _notifications = new List<Notification>();
         Root = this;
      }

      public WriteContext(WriteContext parent, Change c)
      {
         // M4483-01: require parent else a critical bug, it should never happen.
         Parent = parent ?? throw new ArgumentNullException();

         // share settings/options from parent.
         Options = parent.Options;
         Root = Parent.Root;

         // The input content is rebound to this tree's owner before the output is cloned, so the
         // output starts from the original change, not the rebound one.
         _inputchange = TranslateContent(c);
         OutputChange = c.Clone(null);
      }

      // WONT FIX:  the contract of this type, and the nesting of the change state being tracked, would make a fix here extremely complex.
      // WONT FIX:  it is known that any exception here will orphan state:  the WC was written with the idea that the state would 
      // WONT FIX:  be available in handling the exception.  since the writing is very fine grained, and does consume
      // WONT FIX:  data from the content tree, it is extremely complex to maintain "state machine" operation.
      // WONT FIX:  Therefore:  it is up to the using code to avoid errors, and handle them gracefully by collapsing
      // WONT FIX:  the change state.
      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      protected virtual void Dispose(bool disposing)
      {
         // O4292-01: flush pending notifications to parent (or owner root)
         if (_notifications != null)
         {
            // At the root, Parent is null and queued notifications are cleared without being
            // forwarded anywhere.
            if (Parent != null)
               foreach (Notification notification in _notifications)
                  Root.EnqueueChange(notification);
            _notifications.Clear();
         }

         // O4292-03: add completed changes to output container.
         // PS1: complete with the exception that the root of output can
         //      have no changes inside.
         if (Parent != null && OutputContainer != null && OutputChange != null)
            OutputContainer.AddElement(OutputChange);

         this.OnDisposed();
      }

      [Conditional("VERBOSE")]
      void Trace(string format, params object[] args)
      {
         Common.Log.Debug(new String(' ', 2 * this.NestingDepth) + format, args);
      }

      public override string ToString()
      {
         return "AONWC(" + this.PathString + ")";
      }

      #endregion

      #region IWriteContext Implementation

      /// <summary>
      /// After this, Dispose adds nothing to the output container and NotifyChildModified stops at
      /// this node.
      /// </summary>
      public void DiscardOutput()
      {
         OutputChange = null;
      }

      /// <summary>
      /// Replaces the output change rather than editing it, so the name is kept but the earlier
      /// content and disposition are lost.
      /// </summary>
      public void UpdateOutput(ChangeRadical r, ChangeDisposition d)
      {
         // O4292-02: trigger an outbound notification for unwritten changes?
         OutputChange = new Change(OutputChange.Name, r).WithDisposition(d);
         this.EnqueueChange(new Notification(this, OutputChange.R));

         // MTA3:  the purpose of this call is to modified entries up the tree that may have changed due to a deeper write.

         if (d >= ChangeDisposition.added)
            Parent?.NotifyChildModified();
      }

      /// <summary>
      /// Walks up by following Parent; a distance past the root dereferences a null Parent and
      /// throws.
      /// </summary>
      public WriteContext GetAncestor(int distance)
      {
         // PS4:  this is a syntax sugar helper.
         //  if using with an ancestor of 1, because the ancestor 0 is self, then
         //  the ancestor 1 is the parent.
         if (distance == 0)
            return this;
         else
            return Parent.GetAncestor(distance - 1);
      }

      public void ScheduleTransfer(IDirectedStreamContent sc)
      {
         var transfer = new StreamContentTransfer(TransferContext, sc, InputChangeSet.Repository, Path);
         this.ScheduleTransfer(transfer);
      }

      protected virtual void OnDisposed()
      {
         _ = InputChange;
      }

      protected virtual void ScheduleTransfer(StreamContentTransfer transfer)
      {
         Root.ScheduleTransfer(transfer);
      }

      /// <summary>
      /// Stops climbing at the first ancestor whose disposition is already above modified, or whose
      /// output was discarded.
      /// </summary>
      void NotifyChildModified()
      {
         // O4292-04: modified propagates, but not deep
         if (OutputChange != null && OutputChange.Disposition <= ChangeDisposition.modified)
         {
            // The result is not assigned back, so this relies on WithDisposition changing the
            // existing change in place.
            OutputChange.WithDisposition(ChangeDisposition.modified);
            Parent?.NotifyChildModified();
         }
      }

      private Change TranslateContent(Change c)
      {
         var content = c.Content as IStreamContent;

         if (content != null)
            c = c.WithContent(this.TranslateStreamContent(content));

         return c;
      }

      /// <summary>
      /// If no repository is selected yet, the content is bound to the input change set's
      /// repository before it is wrapped.
      /// </summary>
      private DirectedStreamContent TranslateStreamContent(IStreamContent content)
      {
         if (content.SelectedRepository == null)
            content.SetSelectedRepository(InputChangeSet.Repository);

         DirectedStreamContent dc;

         switch (content)
         {
            case DirectedStreamContent _dc:

               dc = _dc;

               if (!dc.IsOwner(Owner))
                  dc = new DirectedStreamContent(Owner, dc);  // rebind the content to our new owner
               break;

            default:

               dc = new DirectedStreamContent(Owner, content);
               break;
         }

         return dc;
      }

      /// <summary>
      /// The root gives an empty path; each child adds its own name after its parent's path, so a
      /// grandchild's path is [child, grandchild].
      /// </summary>
      IEnumerable<string> GetPath()
      {
         if (Parent != null)
         {
            foreach (string s in Parent.Path)
               yield return s;

            yield return Name;
         }
      }

      private void EnqueueChange(Notification notify)
      {
         if (_notifications == null)
            _notifications = new List<Notification>();

         _notifications.Add(notify);
      }

      #endregion
   }
}
