/*
 * Represents one node of a change tree: a validated name, an immutable ChangeRadical holding kind,
 * times, content and author, and a lazily created collection of child changes. Most With methods
 * swap in a new radical and return this same instance for chaining, but WithName returns a full
 * copy instead. Cloning reuses the radical and copies disposition and binding source, and recurses
 * into children only as far as the requested depth. Freezing cascades through the collection to
 * every descendant, after which adding elements or calling WithDisposition throws.
 */
using System;
using System.Collections.Generic;
using Common;
using DORLERIA;
using DORLERIA.Serialization;
using DORLERIA.Extensions;
using DORLERIA.Validation;

namespace DORLERIA.Changes
{
    public class Change : IChangeContainer
    {
        /// <summary>
        /// Freezing state lives in this collection, so IsFrozen reports the collection's flag
        /// rather than a separate field.
        /// </summary>
        readonly ChangeCollection _elements;
        public string Name { get; }

        public Nullable<DateTime> ChangeTime => R.ChangeTime;
        public Nullable<DateTime> Incarnation => R.Incarnation;
        public Template Kind => R.Kind;
        public object Content => R.Content;
        /// <summary>
        /// ChangeRadical fields are readonly and every transform assigns a new instance, so clones
        /// can share one radical without one change's transform affecting the other.
        /// </summary>
        public ChangeRadical R { get; private set; }

        public IEnumerable<Change> Elements => _elements;
        public bool IsFrozen => _elements.IsFrozen;

        public ChangeDisposition Disposition { get; set; }

        public IEnumerable<string> BindingSource { get; set; }

        public object UserData { get; set; }

        Change()
        {
            _elements = new ChangeCollection();
        }

        public Change(string name, Template kind)
            :this()
        {
            // The name is checked against rules picked by kind, and the stored name is whatever
            // the validator returns.
            Name = ValidateName(kind, name);
            R = new ChangeRadical(kind);
        }

        public Change(string name, ChangeRadical r)
            : this()
        {
            Name = ValidateName(r.Kind, name);
            R = r;
        }

        public void Freeze()
        {
            _elements.Freeze();
        }

        /// <summary>
        /// create a clone of this change, without its elements.
        /// </summary>
        /// <param name="name">optional, an new name for the cloned change.</param>
        /// <returns>the new change.</returns>
        public Change Clone(string name = null)
        {
            // Reuses this change's radical object and copies disposition and binding source, but
            // no elements are copied here.
            var c = new Change(name ?? Name, this.R)
                .WithDisposition(Disposition)
                ;
            c.BindingSource = BindingSource;
            return c;
        }

        /// <summary>
        /// create a clone of this change, with the specified depth and optional name change.
        /// </summary>
        /// <param name="depth">the desired depth, must be >= 0.</param>
        /// <param name="name">optional, the name of the new change.</param>
        /// <returns>the cloned change.</returns>
        public Change Clone(int depth, string name=null)
        {
            // Depth counts levels of children: Clone(1) copies this change, then each child via
            // Clone(0), which copies the child without its own elements, so grandchildren are
            // dropped.
            return Clone(name).WithElements(0 < depth ? CloneElements(depth - 1) : null);
        }

        /// <summary>
        /// return another copy of this change, with the specified depth.
        /// </summary>
        /// <param name="depth">the desired depth.</param>
        /// <returns>the elements at the specified depth, cloned..</returns>
        public IEnumerable<Change> CloneElements(int depth)
        {
            foreach(var child in Elements)
            {
                // Lazy iterator: each child is cloned only when the sequence is enumerated.
                yield return child.Clone(depth);
            }
        }

        #region transform

        public Change WithIncarnation(Nullable<DateTime> j)
        {
            R = R.WithIncarnation(j);
            return this;
        }

        public Change WithChangeTime(Nullable<DateTime> t)
        {
            R = R.WithChangeTime(t);
            return this;
        }

        public Change WithContent(object content)
        {
            R = R.WithContent(content);
            return this;
        }

        public Change WithAuthor(object author)
        {
            R = R.WithAuthor(author);
            return this;
        }

        public Change WithNoTimes()
        {
            R = R.WithChangeTime(null).WithIncarnation(null);
            return this;
        }
        public Change WithName(string name)
        {
            // Name is get-only, so renaming returns a full-depth copy rather than modifying this
            // change; int.MaxValue serves as unlimited depth.
            return Clone(int.MaxValue, name);
        }

        public Change WithKind(Template kind)
        {
            R = R.WithKind(kind);
            return this;
        }

        public Change WithRadical(ChangeRadical r)
        {
            R = r;
            return this;
        }
        #endregion

        public void AddElement(Change child)
        {
            // A frozen collection makes the following Add throw through CheckCanModify.
            if(child == null) { throw new ArgumentNullException("child"); }
            _elements.Add(child);
        }

        public Change WithElement(Change argument)
        {
            AddElement(argument);
            return this;
        }

        public Change WithDisposition(ChangeDisposition d)
        {
            // Frozen state comes from the child collection, so this throws once Freeze has run.
            if(IsFrozen) { throw new System.InvalidOperationException("E2922-04: change-set is frozen."); }
            Disposition = d;
            return this;
        }

        string ValidateName(Template kind, string name)
        {
            switch(kind)
            {
                // Attribute names, delete targets that may be either an attribute or a file, and
                // every other kind as a file name.
                case Template.attribute: return FileNameValidator.ValidateAttributeName(name);
                case Template.delete: return FileNameValidator.ValidateAttributeOrFileName(name);
            }
            return FileNameValidator.ValidateFileName(name);
        }
    }
}
