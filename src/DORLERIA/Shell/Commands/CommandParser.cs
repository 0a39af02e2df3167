/*
 * Turns a line of shell text into an instruction object. On first use, reflection over the
 * assembly builds a map from each command word to the static Parse method of the non-abstract
 * IInstruction type that carries the word. Parse splits the text into tokens and lowercases the
 * first one as the verb. It then calls the mapped method with the remaining tokens, and also with
 * the verb when that method takes two parameters. Unknown or empty input gives a NoOperationModel
 * instead of an exception.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

using Common;

using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Model;

namespace DORLERIA.Shell.Commands
{
    internal class CommandParser
    {
        #region Classes

        /// <summary>
        /// Lazy builds the map once, on the first read of CommandMap, and keeps it for the life of
        /// the process.
        /// </summary>
        static private readonly Lazy<Dictionary<string,MethodInfo>> _commandmap = new( ValidateCommandMap );

        static public IReadOnlyDictionary<string,MethodInfo> CommandMap => _commandmap.Value;


        static private Dictionary<string,MethodInfo> ValidateCommandMap() 
        {
            Dictionary<string,MethodInfo> result = new();

            var modeltypes = typeof(CommandParser).Assembly.GetTypes()
                .Where( (t) => !t.IsAbstract && typeof(IInstruction).IsAssignableFrom( t ) )
                .ToList() ;

            foreach( var type in modeltypes )
            {   var parser = type.GetMethod( "Parse", BindingFlags.Static | BindingFlags.Public );

                if( parser is not null )
                {
                    foreach( var name in GetCommandNames(type) )
                    {
                        // Duplicate words keep the first type found, and GetTypes returns types in
                        // no defined order, so this code does not fix which type wins a shared
                        // word.
                        if( result.ContainsKey( name ) ){
                            Log.Warning( $"W4937-22: command {name.Quote()} was already assigned." );
                        } else {
                            result.Add( name, parser );
                        }
                    }
                } else {
                    Log.Warning( $"W4937-21: command {type.Name.SQLIDQuote()} has no static Parse method, ignored." );
                }
            }

            return result;
        }


        static public IEnumerable<string> GetCommandNames( Type type )
        {
            string[] result;

            if( type.GetCustomAttribute<CommandNameAttribute>() is CommandNameAttribute attr){
                result = attr.Names;
            } else {
                // A type that has Parse but no attribute contributes no words, so it can never be
                // reached from the shell.
                result = new string[0];
            }

            return result;
        }
        #endregion

        #region Operations

        public IInstruction Parse( string text )
        {
            string[] tokens = new CommandTokenizer().Split( text );
            return Parse( tokens );
        }

        private IInstruction Parse( IEnumerable<string> tokens )
        {
            string? verb;

            verb   = tokens.FirstOrDefault();
            verb   = verb?.ToLower();
            // Example: "login -d alice" gives the verb "login", and ["-d","alice"] is passed to
            // UserLoginInstruction.Parse, which takes one parameter.
            tokens = tokens.Skip(1);

            IInstruction result;

            if( verb is not null && CommandMap.TryGetValue( verb, out var method ) ){

                switch( method.GetParameters().Length ) {
                    case 1:
                        result = (IInstruction)method.Invoke( null, new object[]{ tokens } )!; break;
                    case 2:
                        result = (IInstruction)method.Invoke( null, new object[]{ tokens, verb } )!; break;
                    default:
                        throw new NotSupportedException();
                }

            } else
            if( verb is not null ){
                Log.Create( LogSeverity.error ).WithHeader( $"E4837-28: command {verb.Quote()} was not supported." ).WithStackTrace().Submit();
                result = new NoOperationModel();
            } else {
                result = new NoOperationModel();
            }

            return result;
        }

        #endregion
    }
}
