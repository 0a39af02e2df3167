using System;
using System.Collections.Generic;
using System.Linq;

using BRIVOTEC.Consensus.Client.Operations.Abstract;

namespace BRIVOTEC.Consensus.Client.Collection
    {
    /// <summary>
    /// This class exists to provide a wrapper of common algorithmic
    /// operations that apply to a particular collection of
    /// <see cref="Operation"/> transactions.
    /// </summary>
    /// <remarks>
    /// Any and all usage of synchronization for this class must utilize
    /// references to internal fields and not to properties, which define
    /// new threads of execution.
    /// </remarks>
    /// <remarks>
    /// All locking operations must proceed in order, and no function
    /// can call another function if there exists some possibility of
    /// deadlock. This means no function that causes triggering a user
    /// event that can cause a re-entry with modification is permitted
    /// within a lock.
    /// </remarks>
    internal class OperationEntry
        {
        /// <summary>
        /// The member variable set that is the subject of the enumerable
        /// container class.
        /// </summary>
        private readonly HashSet<Operation> _operations;

        /// <summary>
        /// Returns an enumerable sequence of all <see cref="Operation"/>
        /// instances.
        /// </summary>
        public IEnumerable<Operation> Operations => GetOperations();

        /// <summary>
        /// Constructs an empty <see cref="OperationEntry"/> sequence.
        /// </summary>
        public OperationEntry()
            {
            this._operations = new HashSet<Operation>();
            }

        /// <summary>
        /// Adds a new operation into this collection.
        /// </summary>
        /// <param name="operation">The <see cref="Operation"/> instance.</param>
        public void Add(Operation operation)
            {
            lock (this._operations)
                {
                this._operations.Add(operation);
                }
            }

        /// <summary>
        /// Removes the <see cref="Operation"/> instance from this collection.
        /// </summary>
        /// <param name="operation">The <see cref="Operation"/> instance to remove.</param>
        public Boolean Remove(Operation operation)
            {
            lock (this._operations)
                {
                // Returns true when the set became empty, including when the operation was not
                // present. Callers can use this to drop the entry.
                this._operations.Remove(operation);
                return _operations.Count == 0;
                }
            }

        private IEnumerable<Operation> GetOperations()
            {
            lock (this._operations)
                {
                // A snapshot is taken under the lock, so callers enumerate a copy unaffected by
                // concurrent Add or Remove.
                return this._operations.ToList();
                }
            }
        }
    }
