/*
 * Adds a command extension that creates a named parameter with a value, appends it and returns it
 * for further setup.
 */
using System.Data;

namespace Common.Data
{
    public static class IDbCommandExtensions
    {
        public static IDbDataParameter AddParameter(this IDbCommand cmd, string name, object value = null)
        {
            var p = cmd.CreateParameter();
            p.ParameterName = name;
            p.Value = value;
            cmd.Parameters.Add(p);
            return p;
        }
    }
}
