using System;
using System.Collections.Generic;
using System.Text;
using Common;
using DORLERIA.Exceptions;
using System.Security.Cryptography;
using DORLERIA.Serialization;
using DORLERIA.Extensions;

namespace DORLERIA.Changes
{
    /// <summary>
    /// A set of top-level changes with metadata; once frozen, its elements, change time, author and
    /// ID are fixed.
    /// </summary>
    public sealed class ChangeSet : IChangeContainer
    {
        readonly ChangeCollection _elements;
        Nullable<DateTime> _changetime;
        object _author;
        string _id;

        /// <summary>
        /// when this flag is true, and the change-set is aggregate, contained changes with the same 
        /// base location (i.e. everything but the first index, which identifies the target namespace), are
        /// aggregated into a virtual out, such that if the children are atomic files, they are still written out
        /// as individual files instead of profiling in an aggregate fil.e
        /// </summary>
        public bool AllowAggregate { get; set; }

        /// <summary>
        /// an arbitrary blob representing whatever the author wishes to record about the authorship of this change.
        /// This could be the name of the author or an email address or userid, but it's entirely application dependent.
        /// </summary>
        public object Author
        {
            get { return _author; }
            // Goes through SetAuthor, so assigning to a frozen set throws.
            set { SetAuthor(value); }
        }

        /// <summary>
        /// the change-time is when the change-set was applied to the repository. This is normally tracked
        /// by the application. When the server receives a change-set by a client, it sets this value 
        /// if not already set.
        /// </summary>
        public Nullable<DateTime> ChangeTime
        {
            get { return _changetime; }
            set { SetChangeTime(value); }
        }

        public int CollectionID { get; set; }

        /// <summary>
        /// this ID is generated with the change-set, when it is created, and generally should never change.
        /// we expect there is the possibility that the change-set can be canonically encoded. Is used to uniquely identify the 
        /// change-set within the context of that repository.
        /// </summary>
        public string ID { get { return _id; }
            // Goes through SetID, so assigning to a frozen set throws InvalidOperationException
            // rather than ChangeFrozenException.
            set { SetID(value); }
        }

        public System.Collections.Generic.IEnumerable<Change> Elements { get { return _elements; } }

        /// <summary>
        /// an aggregate change-set is one where multiple nodes in the hierarchy contain change-sets. This type
        /// of change-set is not freezeable.
        /// </summary>
        public bool IsAggregate { get; set; }

        /// <summary>
        /// True both when nothing was ever added and when every element was removed.
        /// </summary>
        public bool IsEmpty { get { return _elements.Count == 0; } }
        public bool IsFrozen { get { return _elements.IsFrozen; } }
        /// <summary>
        /// a snapshot change-set is one where everything is new and unchanged. It does not include file content, in this
        /// case the author only wants the structure of the namespace tree.
        /// </summary>
        public bool IsSnapshot { get; set; }
        /// <summary>
        /// a context provided by the application, the client for what changes it's trying to make, if any (context doesn't have to be present).
        /// This is typically used by the application so it can remember what changes it was working on so that when it gets the changes it was requesting,
        /// it knows whether the changes were applied.
        /// </summary>
        public object UserContext { get; set; }

        public string Origin { get; set; }

        public string Predecessor { get; set; }

        public object Source { get; private set; }

        /// <summary>
        /// the objrepo represents the repository where the changes are to take place.
        /// This is not serializable, just a convenience provided when using a
        /// file-monitor, so that while filling out the context, in the client, and then
        /// you can set the context repo for changes figured out, and then do less work creating
        /// the namespace node parameters needed to apply or submit the changeset to the repository.
        /// </summary>
        public object Repository { get; set; }

        public IEnumerable<string> BindingSource { get; set; }

        public ChangeSet()
        {
            _elements = new ChangeCollection();
        }

        public override string ToString()
        {
            // For example "ChangeSet(abc;snapshot;<encoded time>)"; an ID that is not set leaves
            // the parentheses empty before any flags.
            return GetType().Name + "(" + ID + (IsSnapshot ? ";snapshot" : "") + (ChangeTime.HasValue ? ";" + DateTimeEncoding.EncodeU10(ChangeTime.Value) : "") + ")";
        }

        public void AddElement(Change child)
        {
            if(child == null) { throw new ArgumentNullException("child"); }
            // Checked here as well as in the collection, so a frozen set throws
            // ChangeFrozenException and not the collection's exception.
            if(IsFrozen) { throw new ChangeFrozenException(); }
            _elements.Add(child);
            
        }

        public void ReplaceElement(Change newchild)
        {
            // These have no check of their own; on a frozen set the collection throws
            // InvalidOperationException.
            _elements.Replace(newchild);
        }

        public bool RemoveElement(Change child)
        {
            return _elements.Remove(child);
        }

        public IEnumerable<Change> CloneElements(int depth)
        {
            foreach(var child in Elements)
            {
                yield return child.Clone(depth);
            }
        }


        public ChangeSet Freeze()
        {
            // Freezing the collection freezes every contained change as well.
            if(!_elements.IsFrozen)
            {
                _elements.Freeze();
            }
            // A change time is assigned only if none was set, and this happens after freezing, so
            // the setters cannot be used to set it instead.
            if(!_changetime.HasValue)
            {
                // Writes the field directly, since SetChangeTime would throw now that the set is
                // frozen.
                _changetime = UniqueTimeSource.GetUniqueTime();
            }
            return this;
        }

        void SetChangeTime(Nullable<DateTime> value)
        {
            if(IsFrozen) { throw new ChangeFrozenException(); }
            _changetime = value;
        }


        void SetAuthor(object value)
        {
            if(IsFrozen) { throw new ChangeFrozenException(); }
            _author = value;
        }

        void SetID(string id)
        {
            if(IsFrozen) { throw new System.InvalidOperationException("E2842-02: cannot set ID of a frozen change-set."); }
            _id = id;
        }

        public ChangeSet WithChangeTime(Nullable<DateTime> changetime)
        {
            SetChangeTime(changetime);
            return this;
        }

        public ChangeSet WithChangeTimeRightNow()
        {
            return WithChangeTime(UniqueTimeSource.GetUniqueTime());
        }

        public ChangeSet WithAuthor(object author)
        {
            SetAuthor(author);
            return this;
        }

        /// <summary>
        /// set the context object to a new change-set that has a 32-byte random number encoded as an id.
        /// This won't be null after we call this method.
        /// </summary>
        public ChangeSet WithRandomID()
        {
            // A frozen set is not changed; a clone receives the ID instead, so callers must use
            // the returned set.
            ChangeSet cs = IsFrozen ? this.Clone() : this;
            var rngen = RandomNumberGenerator.Create();
            // 32 random bytes from the cryptographic generator, then encoded as the ID text.
            var digest = new byte[32];
            rngen.GetBytes(digest);
            cs.ID = DigestEncoding.Encode(digest);
            return cs;
        }

        public ChangeSet WithID(string id)
        {
            ChangeSet cs = IsFrozen ? this.Clone() : this;
            cs.ID = id;
            return cs;
        }

        public ChangeSet WithSource(object source)
        {
            // Source has a private setter, so this is the only way to set it, and for a frozen set
            // it is set on a clone.
            ChangeSet cs = IsFrozen ? this.Clone() : this;
            cs.Source = source;
            return cs;
        }

        public ChangeSet WithRepository(object repository)
        {
            // Repository has no frozen check and is set in place even on a frozen set.
            this.Repository = repository;
            return this;
        }

        /// <summary>
        /// set options on the change-set when necessary to change behaviour during execution.
        /// </summary>
        /// <param name="allowaggregate">flag to do aggregate separation of elements, when true.</param>
        /// <returns>this change-set, with the options set.</returns>
        public ChangeSet WithOptions(bool allowaggregate)
        {
            this.AllowAggregate = allowaggregate;
            return this;
        }
    }
}
