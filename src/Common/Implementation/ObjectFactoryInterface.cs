/*
 * Gathers candidate implementation types for one interface, then elects a single one and registers
 * it with ObjectFactory. Add accepts types only while the state is initial, and Elect settles the
 * choice once. A single candidate wins outright, several are decided by the lowest
 * ObjectFactoryAttribute priority, and a tie at that lowest priority marks the interface ambiguous
 * with a warning. With no candidates the state stays initial, so more types can still be added and
 * Elect run again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;

namespace Common.Implementation
{
    internal class ObjectFactoryInterface
    {
        private enum State
        {
            initial,
            elected,
            ambigous,
        }

        private readonly HashSet<Type> _implementations;
        private State _state;

        public bool IsElected => _state == State.elected;

        public Type Interface { get; private set; }

        public Type ElectedImplementation { get; private set; }

        public bool Verbose { get; set; }

        public ObjectFactoryInterface(Type iftype)
        {
            _implementations = new HashSet<Type>();
            _state = State.initial;
            Interface = iftype;
        }

        private void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader(message).WithData(data).Submit();
            }
        }

        private void Trace(string message, params object[] data)
        {
            if (Verbose)
            {
                Trace(true, LogSeverity.debug, message, data);
            }
        }

        private void Warning(string message) => Trace(true, LogSeverity.warning, message);

        public bool Add(Type classtype)
        {
            // Returns false once an election has happened, or when the type was already added.
            return (_state == State.initial) && _implementations.Add(classtype);
        }

        public void Elect()
        {
            Type result = null;
            if (State.initial == _state)
            {
                if (!_implementations.Any())
                {
                    if (Verbose)
                    {
                        Warning("W2060-03: no implementation for interface [" + Interface.FullName + "].");
                    }
                }
                else if (1 < _implementations.Count)
                {
                    result = ElectImplementation();
                    if (null == result)
                    {
                        Warning($"W2059-15: ambigous factory interface [{Interface.FullName}], could be one of:\n{_implementations.Select(e => "- " + e.FullName.SQLIDQuote() + " in " + e.Assembly.GetName().Name.SQLIDQuote()).ToSeparatorList("\n")}.");
                        SetState(State.ambigous);
                    }

                }
                else
                {
                    result = _implementations.First<Type>();
                }

                // Only a non-null result is registered, so an ambiguous interface stays
                // unregistered and later calls to Elect do nothing.
                if (null != result)
                {
                    this.ElectedImplementation = result;
                    Trace("M2705-02: interface [" + this.Interface.Name + "] elected [" + result.Name + "].");
                    ObjectFactory.Register(Interface, result);
                    SetState(State.elected);
                }
            }
        }

        private Type ElectImplementation()
        {
            Type result = null;
            // Starting at int.MaxValue lets the first candidate win the first comparison; a type
            // without the attribute counts as priority 0.
            int min = int.MaxValue;
            foreach (Type implementation in _implementations)
            {
                ObjectFactoryAttribute attribute = implementation.GetCustomAttribute<ObjectFactoryAttribute>(false);
                int priority = (null == attribute) ? 0 : attribute.Priority;
                if (priority < min)
                {
                    min = priority;
                    result = implementation;
                }
                else if (priority == min)
                {
                    // A tie at the current minimum clears the result, but a later lower priority
                    // picks a winner again. Priorities 3, 3, 1 give null after the second type and
                    // the third type at the end, while 0, 5, 0 end with null.
                    result = null;
                }
            }

            return result;
        }

        private void SetState(State state)
        {
            if (this._state != state)
            {
                this._state = state;
            }
        }
    }
}
