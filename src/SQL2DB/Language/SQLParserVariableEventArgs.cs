using System;

namespace SQL2DB.Language
{
    /// <summary>
    ///   <para>Provides the parser engine with a standardized interface to be called when environment variables occur,
    ///   i.e. variables that are _not_ in the query context.</para>
    /// </summary>
    public class SQLParserVariableEventArgs : EventArgs
    {
        public string VariableName { get; private set; }

        /// <summary>
        /// Set by the handler; stays null if no handler answers.
        /// </summary>
        public object? Value { get; set; }

        internal SQLParserVariableEventArgs(string varname)
        {
            this.VariableName = varname;
        }
    }
}
