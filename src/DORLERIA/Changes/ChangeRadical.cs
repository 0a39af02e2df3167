using Common;
using System;

namespace DORLERIA.Changes
{
    /// <summary>
    /// Immutable data of a change; every With method returns a new instance rather than modifying
    /// this one.
    /// </summary>
    public class ChangeRadical
    {
        /// <summary>
        /// kind of change, this is an allowed <see cref="Template"/>.
        /// </summary>
        public readonly Template Kind;
        /// <summary>
        /// unique identifier of the change upon creation, otherwise "null".
        /// </summary>
        public readonly Nullable<DateTime> Incarnation;
        /// <summary>
        /// date time of a change upon any kind of change, or "null"
        /// </summary>
        public readonly Nullable<DateTime> ChangeTime;
        /// <summary>
        /// (optional) information about the author of the change.
        /// </summary>
        public readonly object Author;
        /// <summary>
        /// unique identifier; exists only in context of a given changeset.
        /// </summary>
        public readonly string ID;
        /// <summary>
        /// content of the change, depending on the type of change being made.
        /// </summary>
        public readonly object Content;
        /// <summary>
        /// row-timestamp (used on server).
        /// </summary>
        public readonly long RTS;

        ChangeRadical() { }
        /// <summary>
        /// Author defaults to null and RTS to 0 when they are left out.
        /// </summary>
        public ChangeRadical(Template kind, Nullable<DateTime> i, Nullable<DateTime> t, object content, object author = null, long rts = 0)
        {
            this.Kind = kind;
            this.Incarnation = i;
            this.ChangeTime = t;
            this.Content = content;
            this.Author = author;
            this.RTS = rts;
        }
        /// <summary>
        /// Only the kind is set; times, content, author and ID stay at their defaults.
        /// </summary>
        public ChangeRadical(Template kind) { this.Kind = kind; }

        public ChangeRadical WithChangeTime(Nullable<DateTime> changetime)
        {
            // The With methods pass kind, times, content, author and RTS to the constructor, so
            // the new radical takes the constructor's defaults for the rest.
            return new ChangeRadical(Kind, Incarnation, changetime, Content, Author, RTS);
        }

        public ChangeRadical WithIncarnation(Nullable<DateTime> incarnation)
        {
            return new ChangeRadical(Kind, incarnation, ChangeTime, Content, Author, RTS);
        }

        public ChangeRadical WithContent(object content)
        {
            return new ChangeRadical(Kind, Incarnation, ChangeTime, content, Author, RTS);
        }

        public ChangeRadical WithKind(Template kind)
        {
            return new ChangeRadical(kind, Incarnation, ChangeTime, Content, Author, RTS);
        }


        public ChangeRadical WithAuthor(object author)
        {
            return new ChangeRadical(Kind, Incarnation, ChangeTime, Content, author, RTS);
        }
    }
}
