/*
 * Holds the command words for an instruction class; CommandParser maps each word to that class's
 * static Parse method, and only lowercase words can match a typed verb.
 */
using System;

namespace DORLERIA.Shell.Attributes
{

    [AttributeUsage( AttributeTargets.Class )]
    public class CommandNameAttribute : Attribute
    {
        #region Properties

        public string[] Names { get; }

        #endregion

        #region Construction

        public CommandNameAttribute( params string[] names )
        {
            Names = names;
        }

        #endregion
    }
}
