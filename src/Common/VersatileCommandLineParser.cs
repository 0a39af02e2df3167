/*
 * Parses command-line arguments against option rules; each rule consumes a fixed number of
 * following parameters and passes them to a handler. Rules are registered per option key, and
 * Parse walks the arguments once, invoking a handler as soon as its option's parameters are
 * complete. An argument that matches no rule is given to the non-option callback, passed through,
 * or rejected when it looks like an option. Parse returns whatever was not consumed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common
{
    public class VersatileCommandLineParser
    {
        private class Rule
        {
            /// <summary>
            /// Number of arguments after the option key that are collected and handed to Handler.
            /// </summary>
            public readonly int Count;
            public readonly Action<string[]> Handler;

            public Rule(int count, Action<string[]> handler)
            {
                this.Count = count;
                this.Handler = handler;
            }
        }

        private readonly Dictionary<string, Rule> _rules;
        private Func<string, bool>? _nonoptionrule;

        public bool StopAfterNonOption
        {
            get;
            set;
        }

        public VersatileCommandLineParser()
        {
            _rules = new Dictionary<string, Rule>();
        }

        /// <summary>
        /// Each key maps to its own Rule with the same count and handler, so aliases such as "-v"
        /// and "--verbose" behave identically. A negative count or a key already in use throws
        /// ArgumentException.
        /// </summary>
        public void AddOptionRule(int count, Action<string[]> handler, params string[] optionkeys)
        {
            if (count < 0)
            {
                throw (new ArgumentException());
            }
            foreach (string key in optionkeys)
            {
                if (_rules.TryGetValue(key, out Rule? rule))
                {
                    throw (new ArgumentException(
                        "E2061-01: option key " + key.Quote() + " was already used in another option rule."));
                }
                rule = new Rule(count, handler);
                _rules.Add(key, rule);
            }
        }

        /// <summary>
        /// Splits a combined key list such as "-o|--output" on '|'.
        /// </summary>
        public void AddOptionRule(int count, string optionsinone, Action<string[]> handler)
        {
            this.AddOptionRule(count, handler, optionsinone.Split('|'));
        }

        /// <summary>
        /// Replaces any previous non-option callback; the callback returns true when it consumed
        /// the argument.
        /// </summary>
        public void AddNonOptionRule(Func<string, bool> handler)
        {
            _nonoptionrule = handler;
        }

        public VersatileCommandLineParser WithOptionRule(int count, Action<string[]> handler, params string[] optionkeys)
        {
            this.AddOptionRule(count, handler, optionkeys);
            return (this);
        }

        /// <summary>
        /// A null command line is treated as empty; the unconsumed arguments are joined back with
        /// single spaces.
        /// </summary>
        public string Parse(string commandline)
        {
            commandline = commandline ?? string.Empty;
            var tokenizer = new CommandTokenizer();
            string[] arguments = tokenizer.Split(commandline);
            return (this.Parse(arguments).ToSeparatorList<string>(" "));
        }

        /// <summary>
        /// remaining holds the parser's state. At 0 the next argument is looked up as an option; a
        /// positive value counts parameters still owed to rule; -1 copies every later argument to
        /// the output. For a rule "-o" with count 2, the arguments "-o a b c" call the handler with
        /// ["a","b"] and return ["c"].
        /// </summary>
        public IEnumerable<string> Parse(IEnumerable<string> arguments)
        {
            Rule? rule = null;
            string? name = null;
            int remaining = 0;
            List<string>? nonoptionarguments;
            List<string>? parameters;

            nonoptionarguments = new List<string>();
            parameters = new List<string>();
            foreach (string argument in arguments)
            {
                // Looking for an option rule...
                if (remaining == 0)
                {
                    name = argument;
                    if (!_rules.TryGetValue(argument, out rule))
                    {
                        // Not found.
                        if (_nonoptionrule != null)
                        {
                            // - delegate non-option function
                            if (!_nonoptionrule(argument))
                            {
                                nonoptionarguments.Add(argument);
                                // An argument the callback rejects stops option parsing, so it and
                                // everything after it are returned as is.
                                remaining = -1;
                            }
                        }
                        else if (this.StopAfterNonOption)
                        {
                            // - stop parsing, pass the remaining arguments through.
                            nonoptionarguments.Add(argument);
                            remaining = -1;
                        }
                        else
                        {
                            // - test for unhandled options.
                            if (argument.StartsWith("-") && (1 < argument.Length))
                            {
                                throw (new ArgumentException(
                                    "E2061-02: command option " + argument.Quote() + " was not supported."));
                            }
                            nonoptionarguments.Add(argument);
                        }
                    }
                    else if (0 == rule.Count)
                    {
                        // Zero parameter option was found, handle it now.
                        rule.Handler(new string[] { });
                    }
                    else
                    {
                        // Go looking for parameters, leaving the option as is since the name is not written to output.
                        remaining = rule.Count;
                    }
                }
                else if (-1 == remaining)
                {
                    // Copy remaining arguments to output.
                    nonoptionarguments.Add(argument);
                }
                else
                {
                    // Continue processing parameters...
                    parameters.Add(argument);
                    // The handler runs only after its last parameter arrives; parameters is then
                    // cleared so the next option starts a fresh list.
                    if (0 >= (--remaining))
                    {
                        // ... still need to shadow the option to enforce the rule.
                        rule!.Handler(parameters.ToArray());
                        parameters.Clear();
                    }
                }
            }
            // An option still waiting for parameters at the end throws E2066-19, and its handler
            // is never called.
            if (0 < remaining)
            {
                throw (new ArgumentException(
                    "E2066-19: missing " + remaining + " parameter(s) for option " + name!.Quote() + "."));
            }
            return (nonoptionarguments.ToList());
        }
    }
}
