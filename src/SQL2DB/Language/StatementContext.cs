/*
 * Turns a Procedure's statements into one linear list of VM instructions and encodes it to a byte
 * array with its listing. Transform runs three steps in order. First every statement allocates its
 * variables. BeginProcedure then emits the entry code and the parameter loading. After each
 * statement is emitted, EndProcedure maps the cursor slots, appends the return sequence and joins
 * the parameter list, preamble and body. All emission funnels through Emit(Instruction) and
 * AppendInstruction, which share the pending labels and comments, the statement stack, the cursor
 * slot pool and the running stack Balance. The state only moves forward, Initial to Body to
 * Trailer, and it decides where instructions go and whether variables may still be allocated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using SQL2DB.CodeGeneration;
using SQL2DB.DataTypes;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Factory;
using SQL2DB.Interfaces;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Expressions;
using SQL2DB.Language.Locking;
using SQL2DB.Language.Procedures;
using SQL2DB.Language.Queries;
using SQL2DB.Language.Statements.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.LogicalSchema.Operators;
using SQL2DB.Op;
using SQL2DB.Op.Abstract;
using SQL2DB.Op.Cursor;
using SQL2DB.Op.Flow;
using SQL2DB.Op.Load;
using SQL2DB.Op.Locking;
using SQL2DB.Op.Procedures;
using SQL2DB.Op.Record;
using SQL2DB.Op.Spooler;
using SQL2DB.Op.Stack;
using SQL2DB.Op.Variables;
using SQL2DB.Parser;
using SQL2DB.PhysicalSchema;

namespace SQL2DB.Language
{
    class StatementContext
    {
        #region Classes

        /// <summary>
        /// One entry per statement currently being emitted. It records whether that statement has
        /// an open record-set header and whether it still accepts variables.
        /// </summary>
        protected class StatementEntry
        {
            #region Public Properties

            public IStatement Statement
            { get; }

            public RecordSetHeader RSHeader
            { get; set; }

            public bool AllowVariables
            { get; private set; }

            #endregion

            #region Public Constructors

            public StatementEntry(IStatement statement)
            {
                Statement = statement;
                AllowVariables = true;
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// The argument is not stored. The method only reports whether the entry still accepts
            /// variables.
            /// </summary>
            public bool AddVariable(IVariable argument)
            {
                return AllowVariables;
            }

            public void AddInstruction(Instruction op)
            {
                // Stays true only while every instruction emitted under the statement is a
                // VariableInit or a cursor allocation. After the first other instruction it can
                // never become true again.
                AllowVariables = AllowVariables && (op is VariableInit || op is ICursorAllocate);
            }

            #endregion
        }

        #endregion

        #region Enums

        /// <summary>
        /// SetState allows only Initial to Body and Body to Trailer. Asking for the current state
        /// again is a no-op.
        /// </summary>
        protected enum ContextState
        {
            Initial,
            Body,
            Trailer,
        }
        #endregion
        #region Fields

        /// <summary>
        /// Body instructions in final order; an instruction's Index is its position here.
        /// </summary>
        readonly List<Instruction> _inslist;
        /// <summary>
        /// Instructions appended while the state is still Initial; EndProcedure places them ahead
        /// of the preamble.
        /// </summary>
        readonly List<Instruction> _paramlist;
        /// <summary>
        /// Memoizes labels by tag, so asking for the same tag again returns the same Label object.
        /// </summary>
        Dictionary<string, Label> _labels = new Dictionary<string, Label>();
        /// <summary>
        /// Freed cursor slots, reused oldest first before any new slot is created.
        /// </summary>
        Queue<int> _unusedslots = new Queue<int>();
        /// <summary>
        /// Labels and comments wait here and are attached to the next instruction appended to the
        /// body.
        /// </summary>
        List<Label> _pendinglabels = new List<Label>();
        List<string> _pendingcomments = new List<string>();
        Stack<StatementEntry> _sstack;
        int _tmpvarseed;
        int _labelseed;
        /// <summary>
        /// Next fresh cursor slot number, which is also the number of distinct slots created so
        /// far.
        /// </summary>
        int _cursorslotlimit;
        /// <summary>
        /// Latest open cursor per table alias, read by GetCursor.
        /// </summary>
        Dictionary<ITableAlias, CursorOpen> _cursors;
        /// <summary>
        /// Every cursor or spooler allocation in emit order, walked by MapCursors.
        /// </summary>
        List<ICursorAllocate> _allocations;

        #endregion

        #region Public Constructors

        public StatementContext(object bucket)
        {
            // The `as` cast yields null for a non-Procedure argument and for null, so both throw
            // here.
            Procedure = bucket as Procedure ?? throw new ArgumentException("E4206-06: statement context requires [Procedure] argument.");
            _sstack = new Stack<StatementEntry>();
            _cursors = new Dictionary<ITableAlias, CursorOpen>();
            _allocations = new List<ICursorAllocate>();
            _paramlist = new List<Instruction>();
            _inslist = new List<Instruction>();
        }

        #endregion

        #region Public Properties

        public static bool Verbose => false;

        /// <summary>
        /// True only while the parser listing trace flag is enabled; it gates TraceListing and the
        /// final listing log.
        /// </summary>
        public bool ShowListing => ClassTrace.IsTraceEnabled(typeof(ParserListingTraceFlag));
        /// <summary>
        /// Stack enumeration starts at the top, so the first ancestor is the innermost statement.
        /// </summary>
        public IEnumerable<IStatement> Ancestors => _sstack.Select(e => e.Statement);
        protected IBucketMap BucketMap { get; private set; }
        /// <summary>
        /// Running sum of each emitted instruction's Balance. It is reset to 0 just after
        /// ProcedureEnter, so the entry code is not counted.
        /// </summary>
        public int Balance
        { get; private set; }
        public ProcedureBegin Begin
        {
            get;
            private set;
        }

        /// <summary>
        /// Innermost statement being emitted, or null at procedure level, such as while
        /// ProcedureEnter and the parameter code are emitted.
        /// </summary>
        StatementEntry Current
        {
            get
            {
                if (0 >= Stack.Count)
                {
                    return null;
                }
                return Stack.Peek();
            }
        }

        public IInstructionEncoder Encoder
        {
            get; set;
        }

        public ProcedureEnter Enter
        {
            get;
            private set;
        }

        public IEnumerable<Instruction> Instructions => _inslist;

        protected IProcedure Procedure
        {
            get;
        }

        public Label ReturnLabel
        {
            get;
            private set;
        }

        public IVariable ReturnValue => Procedure.ReturnValue;

        Stack<StatementEntry> Stack => _sstack;

        protected ContextState State { get; private set; }

        #endregion

        #region Public Methods

        public override string ToString()
        {
            return this.GetType().Name + "(" + this.Procedure?.ToString() + ")";
        }

        void Trace(string message, params object[] data)
        {
            if (Verbose)
            {
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }

        void TraceListing(string format, params object[] args)
        {
            if (ShowListing)
            {
                Log.Debug(format, args);
            }
        }

        /// <summary>
        /// Every statement must implement IAllocateVariables, or the cast throws
        /// InvalidCastException. Variables are registered in this first pass, before any code is
        /// emitted.
        /// </summary>
        public SQLParserResult Transform()
        {
            foreach (IStatement cur in Procedure.Statements)
            {
                ((IAllocateVariables)cur).AllocateVariables(this);
            }

            this.BeginProcedure();

            foreach (IStatement cur in Procedure.Statements)
            {
                this.Emit(cur);
            }

            return EndProcedure();
        }

        /// <summary>
        /// The argument is tried as a Bucket first, then as a single Instruction, then as a
        /// sequence of instructions emitted one by one. Null and any other type throw.
        /// </summary>
        internal void Emit(object argument)
        {
            if (argument is Bucket bucket)
            {
                this.Emit(bucket);
            }
            else
            {
                if (argument is Instruction op)
                {
                    this.Emit(op);
                }
                else
                {
                    if (argument is IEnumerable<Instruction> ops)
                    {
                        foreach (Instruction cur in ops)
                        {
                            this.Emit(cur);
                        }
                    }
                    else
                    {
                        if (argument == null)
                        {
                            throw new ArgumentException("E3075-11: SQL2DB emit argument required.");
                        }
                        throw new ArgumentException($"E3075-12: SQL2DB emit argument [{argument}] was not accepted.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the previous map so the caller can restore it. While a map is set, buckets are
        /// swapped through it and SELECT cursor operations are refused.
        /// </summary>
        internal IBucketMap SetBucketMap(IBucketMap map)
        {
            var result = BucketMap;
            BucketMap = map;
            return result;

        }
        #endregion
        #region Protected Methods

        /// <summary>
        /// The scope is the innermost statement's ID, or "pr" at procedure level. For example,
        /// statement 7 with the seed at 2 gives "s7_l3".
        /// </summary>
        public Label CreateLabel()
        {
            var scope = (Ancestors.Any() == false) ? "pr" : Ancestors.First().ID.ToString();
            var label = $"s{scope}_l{++_labelseed}";
            return CreateLabel(label);
        }

        /// <summary>
        /// For example, statement 4 with tag "end" gives "s4_end". Repeating the same statement and
        /// tag returns the same Label.
        /// </summary>
        public Label CreateLabel(IStatement s, string tag)
        {
            return CreateLabel($"s{s.ID}_{tag}");
        }

        public Label CreateLabel(string tag)
        {
            if (!_labels.TryGetValue(tag, out Label result))
            {
                _labels[tag] = result = new Label(tag);
            }
            return result;
        }

        /// <summary>
        /// The location is the index the next body instruction will take. Several labels set in a
        /// row all attach to that same instruction.
        /// </summary>
        public void SetLabel(Label label)
        {
            label = label ?? throw new ArgumentNullException(nameof(label));
            label.Location = _inslist.Count;
            _pendinglabels.Add(label);
            TraceListing("{0}:", label.Tag);
        }

        void AddVariable(Variable variable)
        {
            ((Procedure)Procedure).AddVariable(variable);
        }
        /// <summary>
        /// Default names are $T01, $T02 and so on. D2 pads to two digits, so the 100th name becomes
        /// $T100.
        /// </summary>
        public Variable AllocateVariable(IDataType dt, string name = null)
        {
            name = name ?? $"$T{++_tmpvarseed:D2}";
            var variable = new Variable(name, dt) { IsTemporary = true };
            return this.AllocateVariable(variable);

        }
        /// <summary>
        /// Variables are accepted in Initial and Body only. Once EndProcedure has moved to Trailer,
        /// allocation throws.
        /// </summary>
        public Variable AllocateVariable(Variable argument)
        {
            switch (this.State)
            {
                case ContextState.Initial:
                case ContextState.Body:
                    this.AddVariable(argument);
                    break;
                default:
                    throw new InvalidOperationException($"E4205-04: cannot allocate variable in state [{this.State}].");
            }
            return argument;
        }

        public void ReleaseVariable(Variable variable)
        {
        }

        /// <summary>
        /// BeginProcedure asks for Body twice; the second call is skipped by the equality test. Any
        /// backward or skipping transition fails RuntimeChecking.
        /// </summary>
        void SetState(ContextState snew)
        {
            if (snew != State)
            {
                switch (State)
                {
                    case ContextState.Initial:
                        RuntimeChecking.Check(
                            snew == ContextState.Body
                            );
                        break;
                    case ContextState.Body:
                        RuntimeChecking.Check(
                            snew == ContextState.Trailer
                            );
                        break;
                    default:
                        RuntimeChecking.Check(false);
                        break;

                }
                State = snew;
            }
        }

        /// <summary>
        /// Throws if no cursor was opened for the alias. A later open for the same alias replaces
        /// the earlier one.
        /// </summary>
        public CursorOpen GetCursor(ITableAlias table)
        {
            if (!_cursors.TryGetValue(table, out CursorOpen result))
            {
                throw new ArgumentException($"E2049-36: cursor for table [{table}] was not found in context [{this}].");
            }
            return result;
        }

        /// <summary>
        /// For example, slots 0 and 1 are allocated and slot 0 is released. The next cursor reuses
        /// 0 and the one after gets 2, so the limit stays at the peak number of slots in use at
        /// once.
        /// </summary>
        void AllocateCursor(ICursorAllocate cursor)
        {
            int slot;
			if (_unusedslots.Any())
			{
				slot = _unusedslots.Dequeue();
			}
			else
			{
				slot = _cursorslotlimit++;
			}
			cursor.Slot = slot;
            if (cursor is CursorOpen co)
            {
                _cursors[co.Alias] = co;
            }
            _allocations.Add(cursor);
        }

        /// <summary>
        /// Links the open cursor to its close, which MapCursors reads for the listing, then frees
        /// the slot.
        /// </summary>
        void ReleaseCursor(CursorClose close)
        {
            close.Cursor.Close = close;
            ReleaseAllocation(close);
        }

        void ReleaseAllocation(ICursorRelease release)
        {
            _unusedslots.Enqueue(release.Open.Slot);
        }

        /// <summary>
        /// Cursor slots map to negative stack indexes: slot 0 becomes -1 and slot 2 becomes -3. The
        /// returned limit is the size of the cursor area that ProcedureEnter and ProcedureLeave
        /// account for.
        /// </summary>
        int MapCursors()
        {
            TraceListing(";\tcursors:");
            foreach (ICursorAllocate op in _allocations)
            {
                if (op is CursorOpen co)
                {
                    TraceListing(";  {0,3} CURSOR {1,-20} {2:X4} {3:X4}", co.Slot, co.Table.Name, co.Index, co.Close.Index);
                }
                else
                {
                    if (op is SpoolerCreate)
                    {
                        TraceListing(";  {0,3} SPOOLER", op.Slot);
                    }
                }
                // cursors slots are represented as negative stack indexes, with -1 for the first cursor
                op.StackIndex = -1 - op.Slot;
            }
            return _cursorslotlimit;
        }

        /// <summary>
        /// The return label uses the fixed tag "endofprocedure", and EndProcedure sets it before
        /// ProcedureLeave. The first comment attaches to ProcedureEnter.
        /// </summary>
        void BeginProcedure()
        {
            this.SetState(ContextState.Body);
            this.EmitComment("PROCEDURE " + Procedure.Name.SQLIDQuote());
            this.ReturnLabel = this.CreateLabel("endofprocedure");
            this.Begin = new ProcedureBegin(Procedure);
            this.SetState(ContextState.Body);
            this.Enter = new ProcedureEnter();
            Emit(Enter);

            this.Balance = 0;
            this.EmitParameterValidationStep();
        }

        /// <summary>
        /// Parameters are processed in reverse, so with parameters a, b, c, parameter c gets
        /// ParameterIndex 0 and a gets 2. Each value is loaded, optionally defaulted, converted to
        /// the declared type and stored into its variable.
        /// </summary>
        void EmitParameterValidationStep()
        {
            var parms = Procedure.Parameters.Reverse().ToArray();
            for (int i = 0; i < parms.Length; i++)
            {
                var parm = parms[i];
                parm.ParameterIndex = i;
                var hasdefault = parm.DefaultValue != null;
                var untyped = parm.DataType is UndefinedDataType;
                // An untyped parameter counts as optional for ParameterLoad, but it gets no null
                // substitution.
                var optional = hasdefault || untyped;
                this.EmitComment("parameter " + parm.Name);    
                this.Emit(new ParameterLoad(parm) { Optional = optional });
                // Stack trace: [v] becomes [v v] after Duplicate and [v isnull] after the test,
                // and the branch consumes the bit. A non-null v jumps to the label; a null v is
                // popped and replaced by the default or by NULL.
                if (optional && !untyped)
                {
                    var label = this.CreateLabel();
                    this.Emit(new Duplicate());
                    this.Emit(new UnaryOperation(new IsNullOperator(), DataTypeFactory.BIT));
                    this.Emit(new BranchIfFalse(label));
                    this.Emit(new Pop());
                    if (hasdefault)
                    {
                        this.Emit(parm.DefaultValue);
                    }
                    else
                    {
                        this.Emit(new LoadNull());
                    }
                    this.SetLabel(label);
                }
                this.Emit(new ConvertValue(parm.DataType));
                this.Emit(new VariableSet(parm));
            }
        }

        /// <summary>
        /// Lazily yields Begin, then one VariableInit per variable in reverse order, then one
        /// LockSelect. Without declared locks, the LockSelect takes a shared database lock and an
        /// exclusive lock on schema "user". MemoryRequired is only assigned after the last item is
        /// pulled, and it is never below 1024; for example, variables needing 300 bytes still get
        /// 1024.
        /// </summary>
        IEnumerable<Instruction> GetPreamble()
        {
            yield return this.Begin;
            var variables = this.Procedure.Variables.Reverse().ToList();
            int spacerequired = 0;
            foreach (var v in variables)
            {
                var dt = v.DataType;
                RuntimeChecking.Check(dt != null);
                spacerequired += dt.GetMemorySpaceRequired();
                yield return new VariableInit(v);
            }
            var x = Procedure.Locks;
            if (x != null)
            {
                yield return new LockSelect(x);
            }
            else
            {
                if (Procedure.Locks == null)
                {
                    var dl = new LockSelectStatement();
                    dl.AddEntry(LOCK_TYPE.LockDatabase, LOCK_MODE.LockShared);
                    dl.AddEntry(LOCK_TYPE.LockSchema, LOCK_MODE.LockExclusive, "user");
                    yield return new LockSelect(dl.Entries);
                }
                else
                {
                    throw new ArgumentException($"E4411-16: locks [{Procedure.Locks}] was not supported.");
                }
            }

            this.Begin.MemoryRequired = Math.Max(spacerequired,1024);
        }

        /// <summary>
        /// The order matters. Cursors are mapped before the slot count is stored on the already
        /// emitted ProcedureEnter. The return label is set before ProcedureLeave, which releases
        /// every variable and cursor slot. The output is the parameter list, then the preamble,
        /// then the body.
        /// </summary>
        SQLParserResult EndProcedure()
        {
            this.SetState(ContextState.Trailer);
            var result = new SQLParserResult();
            result.Parameters = Procedure.Parameters;
            var builder = new VmScriptBuilder();
            var cursorslotcount = this.MapCursors();
            var stackcount = Procedure.Variables.Count();
            Enter.CursorCount = cursorslotcount;
            SetLabel(ReturnLabel);
            Emit(new ProcedureLeave { StackCount = stackcount + cursorslotcount });
            Emit(new ProcedureReturn());
            builder = builder.WithInstructions(_paramlist, true).WithInstructions(this.GetPreamble(), true).WithInstructions(_inslist, false);
            if (this.ShowListing)
            {
                Log.CreateDebug().WithHeader($"U4205-10: statement context [{this.Procedure}]:").WithData(builder.Listing).Submit();
            }
            result.CommandCode = builder.ToByteArray();
            result.Listing = builder.Listing;
            return result;
        }

        /// <summary>
        /// Cursors of read (SELECT) aliases may not be used while a bucket map is active: in the
        /// spool stage their values come from the spooler, and only the statement's target table
        /// (delete, update, insert) is still reached through its cursor.
        /// </summary>
        void CheckCursorAccess(CursorOperation cop)
        {
            if (BucketMap != null)
            {
                if (cop.Cursor.Alias.Action == TableAction.SELECT)
                {
                    throw new Exception("R4210-05: attempt to use cursor in spooler stage.");
                }
            }
        }

        /// <summary>
        /// In Initial, only load and LockSelect instructions are accepted; they go to _paramlist
        /// without labels, comments or an Index. VariableInit is rejected in the body because
        /// GetPreamble produces those.
        /// </summary>
        void AppendInstruction(Instruction op)
        {
            if (this.State == ContextState.Initial)
            {
                RuntimeChecking.Check(op is LoadInstruction | op is LockSelect);
                _paramlist.Add(op);
                return;
            }
            RuntimeChecking.Check(!(op is VariableInit));
            if (op is CursorOperation cop)
            {
                CheckCursorAccess(cop);
            }
            // Pending labels and comments are consumed here, so they belong to exactly one
            // instruction.
            op = op.WithLabelsBefore(_pendinglabels);
            _pendinglabels.Clear();
            op = op.WithComments(_pendingcomments);
            _pendingcomments.Clear();
            var result = this._inslist.Count;
            this._inslist.Add(op);
            op.Index = result;
        }

        void Push(IStatement statement)
        {
            _sstack.Push(new StatementEntry(statement));
        }

        /// <summary>
        /// Statements must be popped in reverse order of pushing, or the check fails.
        /// </summary>
        void Pop(IStatement statement)
        {
            RuntimeChecking.Check(statement == Current.Statement);
            _sstack.Pop();
        }


        /// <summary>
        /// Only one record-set header may be open across the whole statement stack; a nested one
        /// fails the check.
        /// </summary>
        void OnEmitRecordSetHeader(RecordSetHeader argument)
        {
            RuntimeChecking.Check(!Stack.Any(s => s.RSHeader != null), "E4205-03: nested record header.");
            Current.RSHeader = argument;
        }

        void OnEmitRecordSetComplete(RecordSetComplete argument)
        {
            RuntimeChecking.Check(Current.RSHeader != null);
            Current.RSHeader = null;
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Each line of the comment is queued separately. An empty string queues nothing, and a
        /// trailing line break adds no empty line.
        /// </summary>
        public void EmitComment(string comment)
        {
            using (var reader = new System.IO.StringReader(comment))
            {
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }
                    _pendingcomments.Add(line);
                }
            }
        }

        /// <summary>
        /// After appending, the current statement is notified and cursor allocations take or free
        /// slots. Record-set header and complete instructions open and close the current
        /// statement's record set. Finally the instruction's stack effect is added to Balance.
        /// </summary>
        void Emit(Instruction op)
        {
            this.AppendInstruction(op);
            this.TraceListing("    {0:X4} {1,3} {2}", op.Index, Balance, op);
            this.Current?.AddInstruction(op);
            if (op is ICursorAllocate a)
            {
                AllocateCursor(a);
            }
            else
            {
                if (op is ICursorRelease r)
                {
                    if (r is CursorClose c)
                    {
                        ReleaseCursor(c);
                    }
                    else
                    {
                        ReleaseAllocation(r);
                    }
                }
                else
                {
                    if (op is RecordSetHeader h)
                    {
                        OnEmitRecordSetHeader(h);
                    }
                    else
                    {
                        if (op is RecordSetComplete c)
                        {
                            OnEmitRecordSetComplete(c);
                        }
                    }

                }
            }


            this.Balance += op.Balance;
        }

        void Emit(Bucket bucket)
        {
            // An active bucket map may swap the bucket for a replacement before dispatch.
            bucket = BucketMap?.TryGetReplacement(bucket) ?? bucket;
            if (bucket is Language.Statements.Abstract.Statement statement)
            {
                this.EmitStatement(statement);
            }
            else
            {
                if (bucket is IGenerateCode generator)
                {
                    generator.Emit(this);
                }
                else
                {
                    if (bucket is VariableReference vref)
                    {
                        this.EmitVariableValue(vref);
                    }
                    else
                    {
                        if (bucket is Constant)
                        {
                        }
                        else
                        {
                            // Column references must already have been replaced during validation,
                            // so one reaching code generation throws.
                            if (bucket is ColumnReference c)
                            {
                                throw new CodeGenerationException($"E2619-18: unexpected [{bucket.GetType().Name}] in evaluation argument, did you forget to validate?");
                            }
                            // A labeled expression emits only its inner item.
                            if (bucket is LabeledExpression le)
                            {
                                Emit(le.Item);
                            }
                            else
                            {
                                throw new CodeGenerationException($"E2619-17: SQL generator did not accept [{bucket.GetType().Name}]-bucket.");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The statement is pushed first, so labels and instructions created while it emits are
        /// scoped to it. StackIndexStart receives the index of its first instruction, and the ID
        /// and SQL comment attach to that instruction.
        /// </summary>
        void EmitStatement(Language.Statements.Abstract.Statement statement)
        {
            Push(statement);
            statement.StackIndexStart = this._inslist.Count;
            this.EmitComment($"{statement.ID}) {statement.GetReparseableString()}");
            statement.Emit(this);
            Pop(statement);
        }

        void EmitVariableValue(VariableReference vref)
        {
            var variable = vref.Variable;
            Emit(new VariableGet(variable));
        }


        #endregion

    }
}
