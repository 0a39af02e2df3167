/*
 * Inserts a credentials layer between the parser layer and the final engine layer, exposing
 * SetCredential, which takes any object argument.
 */
using System.Reflection.Metadata;
using Common;
using SQL2DB.Diagnostics;
using SQL2DB.Interfaces;

namespace SQL2DB.Engine.Implementation
{
    /// <summary>
    /// Incomplete, Scaffolding.
    /// </summary>
    internal abstract class Engine07Credentials : Engine06Parser
    {
        public void SetCredential(object argument)
        {
            
        }
    }
}
