/*
 * Holds named command parameters twice: in a dictionary keyed by name for lookup and in a list for
 * insertion order. Both point at the same Entry objects, so replacing a parameter through either
 * view is seen by the other. Dictionary and list access takes the SyncRoot lock. Value changes
 * from member parameters are passed on to the owning command when one was given at construction.
 * The positional and removal members of IDataParameterCollection throw NotSupportedException.
 */
namespace SQL2DB.Client;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Common;
using SQL2DB.Exceptions;
using SQL2DB.PhysicalSchema;

internal class VdbParameterCollection : IDataParameterCollection, IEnumerable<IDbDataParameter> {

    /// <summary>
    /// Keys are the parameter names at the time of Add, compared with the default ordinal,
    /// case-sensitive string comparer.
    /// </summary>
    private readonly Dictionary<string, Entry> _dictionary;
    private readonly List<Entry> _list;
    /// <summary>
    /// Null for collections made with the public constructor, in which case value changes go
    /// nowhere.
    /// </summary>
    private readonly VdbCommand? _cmd;

    public int Count => _list.Count;

    public bool IsSynchronized => true;

    public object SyncRoot { get; } 

    public object? this[string name] {
        get => GetParameterByName(name);
        set => SetParameterByName(name, value!);
    }

    /// <summary>
    /// The setter swaps the parameter inside the existing Entry, so lookup by name returns the new
    /// object under the old key.
    /// </summary>
    public object? this[int index] { 
        get {
            lock (SyncRoot) {
                return _list[index].Parameter;
            }
        }
        set {
            lock (SyncRoot) {
                _list[index].Update((VdbParameter) value!);
            }
        }
    }

    public VdbParameterCollection() {
        SyncRoot = new object();
        _dictionary = new Dictionary<string, Entry>();
        _list = new List<Entry>();
    }

    internal VdbParameterCollection(VdbCommand cmd) : this() {
        _cmd = cmd;
    }

    public bool Contains(string name) {
        lock (SyncRoot) {
            return _dictionary.ContainsKey(name);
        }
    }

    public int IndexOf(string parameterName) {
        throw new NotSupportedException();
    }

    public void RemoveAt(string parameterName) {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Rejects unnamed parameters and duplicate names. The returned index is the list count before
    /// insertion, so the third parameter added returns 2.
    /// </summary>
    public int Add(object? value) {
        int result;
        if (value is VdbParameter parameter) {
            if (string.IsNullOrEmpty(parameter.ParameterName))
                throw new VdbParameterException(
                    DB_STATUS.E_PARAMETER_NAME_REQUIRED,
                    "E4221-45: parameter name must be set before adding to collection.");
            // Binding the parent here is what locks the parameter's name against later renaming.
            parameter.SetParent(this);
            lock (SyncRoot) {
                if (_dictionary.ContainsKey(parameter.ParameterName))
                    throw new VdbParameterException(
                        DB_STATUS.E_PARAMETER_NAME_ALREADY,
                        $"E4221-46: collection already contains parameter {parameter.ParameterName.Quote()}."
                        );
                result = _list.Count;
                var entry = new Entry(parameter);
                _dictionary.Add(parameter.ParameterName, entry);
                _list.Add(entry);
            }
        } else {
            throw new VdbParameterException(
                DB_STATUS.E_PARAMETER_OBJECT_REQUIRED,
                $"E4221-47: expected [{nameof(VdbParameter)}] argument, got [{value}].");
        }
        return result;
    }

    public void Clear() {
        lock (SyncRoot) {
            _list.Clear();
            _dictionary.Clear();
        }
    }

    public bool Contains(object? value) {
        throw new NotSupportedException();
    }

    public int IndexOf(object? value) {
        throw new NotSupportedException();
    }

    public void Insert(int index, object? value) {
        throw new NotSupportedException();
    }

    public bool IsFixedSize {
        get { throw new NotSupportedException(); }
    }

    public bool IsReadOnly {
        get { return false; }
    }

    public void Remove(object? value) {
        throw new NotSupportedException();
    }

    public void RemoveAt(int index) {
        throw new NotSupportedException();
    }

    public void CopyTo(Array array, int index) {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Backs the string indexer's getter. An unknown name throws ArgumentException instead of
    /// returning null.
    /// </summary>
    internal object GetParameterByName(string name) {
        Entry pentry;
        VdbParameter parameter;
        lock (SyncRoot) {
            if (!_dictionary.TryGetValue(name, out pentry!))
                throw new ArgumentException($"E4221-48: collection does not contain parameter {name.Quote()}.");
            parameter = pentry.Parameter;
        }
        return parameter;
    }

    /// <summary>
    /// An existing name has its Entry's parameter replaced. Otherwise Add runs, re-entering the
    /// lock already held on this thread, and stores the parameter under its own ParameterName
    /// rather than under name. Values that are not a VdbParameter are ignored.
    /// </summary>
    public void SetParameterByName(string name, object value) {
        if (value is VdbParameter parameter) {
            Entry? pentry;
            lock (SyncRoot) {
                if (_dictionary.TryGetValue(name, out pentry)) {
                    pentry.Update(parameter!);
                    return;
                } 
                Add(parameter);
            }
        }
    }

    /// <summary>
    /// Enumerates lazily in insertion order without taking the lock.
    /// </summary>
    public IEnumerator GetEnumerator() {
        return _list.Select(e => e.Parameter).GetEnumerator();
    }

    IEnumerator<IDbDataParameter> IEnumerable<IDbDataParameter>.GetEnumerator() {
        return _list.Select(e => e.Parameter).GetEnumerator();
    }

    internal void NotifyParameterValueChanged(VdbParameter p) {
        _cmd?.NotifyParameterValueChanged();
    }

    /// <summary>
    /// Mutable holder shared by the dictionary and the list, so a single Update is visible through
    /// both.
    /// </summary>
    private class Entry {

        public VdbParameter Parameter { get; private set; }

        public Entry(VdbParameter p) {
            Parameter = p;
        }

        public void Update(VdbParameter p) {
            Parameter = p;
        }

    }
}
