/*
 * Decodes the instruction stream returned by the virtual machine into record sets, schema text and
 * status callbacks. Input arrives as 32-bit words. The first word of each instruction carries
 * class, opcode, flags and a length or index, and the class decides what follows: a second word, a
 * padded variable payload or nothing. Decoding is incremental: _cstate and the partial buffers
 * persist between Decode calls, so one instruction may span several chunks. Record instructions
 * must come as header, rows, trailer. The trailer moves the finished set into the results, and
 * virtual hooks let subclasses handle prints, errors, schema text and statement completion.
 */
using Common;
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Factory;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using SQL2DB.Records;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SQL2DB.Interop
{
    public class VmCodeReader : IDisposable
    {
        /// <summary>
        /// Tells what the next input bytes are: a new instruction word, schema text, the second
        /// word of a two-word instruction, or variable payload.
        /// </summary>
        private enum ContentState
        {
            normal,
            schema,
            iw1,
            vardata
        }

        private ContentState _cstate;
        private uint _iw0; // Current instruction.
        private IRecordLayout? _layout = null;
        private RecordSet? _currentset;
        private int _flags;
        /// <summary>
        /// These decoded fields of the current instruction are kept because its payload may arrive
        /// in a later Decode call.
        /// </summary>
        private SQL2DB.Op.OpcodeClass _cls;
        private InstructionCode _inscode;
        /// <summary>
        /// Counts the payload bytes still expected for a Variable-class instruction.
        /// </summary>
        private int _varemaining;
        private List<RecordSet> _results = new List<RecordSet>();
        /// <summary>
        /// Created on first use and reused for every variable payload; it is emptied at the start
        /// of each one.
        /// </summary>
        private Lazy<MemoryStream> _databuffer;
        private MemoryStream? _schemabuffer;

        public bool Verbose = true; // Trace all retrieved result data (rows, statuses).
        public bool ShowCall = false;
        public bool ShowLayout = false; // Trace all record layouts.
        public bool ShowCount = false; // Trace all rows-affected/row-count results.
        public bool ShowData = false;

        public bool ShowInstructions { get; set; } = false; // Trace all instructions sent.

        protected IReadOnlyList<RecordSet> Results => _results;

        private MemoryStream DataBuffer => _databuffer.Value;

        public VmCodeReader()
            : base()
        {
            _databuffer = new Lazy<MemoryStream>(() =>
            {
                return new MemoryStream();
            });
        }

        protected virtual string TracePrefix => "[" + this.GetType().Name + "] ";

        protected void TraceDown(
            string format,
            params object[] args)
        {
            Log.Debug(TracePrefix + format, args);
        }

        protected virtual void Trace(
            string format,
            params object[] args)
        {
            if (Verbose)
            {
                TraceDown(format, args);
            }
        }

        protected void TraceIns(
            string format,
            params object[] args)
        {
            if (ShowInstructions)
            {
                TraceDown("--> INS --> " + format, args);
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the data buffer is disposed, and only if it was ever created, so an unused
            // reader allocates nothing here.
            GC.SuppressFinalize(this);

            if (_databuffer.IsValueCreated)
            {
                _databuffer.Value.Dispose();
            }
        }

        public void Decode(Stream input)
        {
            byte[] buf = new byte[4096];

            for (;;)
            {
                // Input is read in chunks of up to 4096 bytes.
                int rc = input.Read(buf, 0, buf.Length);

                if (0 >= rc)
                {
                    break;
                }

                // Reads on until the chunk holds whole 4-byte words, because instruction decoding
                // and payload padding both advance in steps of 4. A stream that ends mid-word
                // stops with the partial chunk.
                while (rc % 4 != 0)
                {
                    int more = input.Read(buf, rc, buf.Length - rc);

                    if (0 >= more)
                    {
                        break;
                    }

                    rc += more;
                }

                Decode(buf, 0, rc);
            }
        }

        public void Decode(byte[] input, int offset, int length)
        {
            // length must be a multiple of 4 for the instruction words and the padding steps to
            // line up.
            int end = offset + length;

            while (offset < end)
            {
                int remaining = end - offset;

                switch (_cstate)
                {
                    case ContentState.normal:
                        // BitConverter uses the platform byte order, which matches
                        // VmCodeWriter.EmitHeader.
                        _iw0 = BitConverter.ToUInt32(input, offset);
                        offset += 4;
                        DecodeInstruction(_iw0);
                        break;

                    case ContentState.schema:
                    {
                        // This marker byte closes the schema text.
                        const byte nul = 0x03;

                        int e_chars = 0;
                        int offtail = offset;

                        // Scans up to the fourth marker or to the end of the chunk; e.g. three
                        // text bytes followed by four markers give offtail 7, e_chars 4 and 3
                        // bytes of text.
                        for (; offtail < end && e_chars < 4; offtail++)
                        {
                            if (input[offtail] == nul)
                            {
                                e_chars += 1;
                            }
                        }

                        // The counted markers are cut from the tail of the slice, so within a
                        // chunk the text must come entirely before the markers.
                        ProcessSchemaData(
                            input,
                            offset,
                            offtail - offset - e_chars);

                        offset = offtail;

                        // One marker is enough to end the schema. Until one appears, text split
                        // across chunks is simply appended.
                        if (0 < e_chars)
                        {
                            ProcessSchemaFinal();
                            SetContentState(ContentState.normal);
                        }
                    }
                    break;

                    case ContentState.vardata:
                    {
                        // A payload may be longer than this chunk, and the rest is taken on later
                        // calls; e.g. a length of 6 over two 4-byte chunks consumes 4 and then 2
                        // bytes.
                        int consume = Math.Min(_varemaining, remaining);
                        DataBuffer.Write(input, offset, consume);
                        _varemaining -= consume;
                        // Rounds the step up to a multiple of 4 to skip the writer's pad bytes;
                        // e.g. consuming 6 bytes advances 8.
                        offset += (consume + 3) & ~3;

                        if (_varemaining == 0)
                        {
                            byte[] data = DataBuffer.ToArray();
                            // The payload length becomes the index argument.
                            ProcessResult(_inscode, _flags, data.Length, data);

                            SetContentState(ContentState.normal);
                        }
                    }
                    break;

                    case ContentState.iw1:
                    {
                        // The second word is passed on as four raw bytes.
                        byte[] data = new byte[4];
                        Array.Copy(input, offset, data, 0, 4);
                        offset += 4;

                        ProcessResult(_inscode, _flags, 4, data);
                        // The state is set directly because leaving this state needs none of
                        // SetContentState's setup.
                        _cstate = ContentState.normal;
                    }
                    break;

                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Receives the payloads of Print and Warning instructions, with the flags field passed as
        /// the data type identifier. By default it does nothing.
        /// </summary>
        protected virtual void Print(DataTypeIdentifier typeid, byte[] data)
        {
        }

        protected virtual void ClearResults()
        {
            _results.Clear();
        }

        protected virtual void OnSchemaReceived(string sql)
        {
        }

        protected virtual void OnSchemaModified()
        {
        }

        /// <summary>
        /// Hands the current list to the caller and starts a new one, so results decoded later
        /// never end up in the returned list.
        /// </summary>
        protected virtual IReadOnlyList<RecordSet> DetachResults()
        {
            var res = _results;
            _results = new List<RecordSet>();
            return res;
        }

        /// <summary>
        /// By default this throws, which stops decoding and leaves the rest of the current input
        /// unprocessed.
        /// </summary>
        protected virtual void ProcessRaiseError(int rc)
        {
            throw new Exceptions.RaiseErrorException((DB_STATUS)rc);
        }

        protected virtual void ProcessStatementCompleted(int status)
        {
        }

        protected virtual void OnBeforeProcessInstruction(InstructionCode inscode)
        {
        }

        private void DecodeInstruction(uint iw0)
        {
            // The class takes every bit from ClassOffset upward, so no mask is applied. The other
            // fields are masked with their limit minus one, which acts as a bit mask when the
            // limit is a power of two; e.g. a limit of 64 keeps the low 6 bits.
            _cls = (Op.OpcodeClass)(iw0 >> Op.InstructionFormat.ClassOffset);
            _inscode = (InstructionCode)((iw0 >> Op.InstructionFormat.OpcodeOffset) & (Op.InstructionFormat.OpcodeLimit - 1));
            _flags = (int)((iw0 >> Op.InstructionFormat.FlagsOffset) & (Op.InstructionFormat.FlagsLimit - 1));

            // For Single instructions these low bits are a status or index; for Variable
            // instructions they are the payload byte count.
            int length = (int)(iw0 & (Op.InstructionFormat.LengthLimit - 1));

            switch (_cls)
            {
                case Op.OpcodeClass.Single:
                    // A Single instruction is complete in one word and carries no data.
                    ProcessResult(_inscode, _flags, length, null);
                    break;

                case Op.OpcodeClass.Double:
                    _cstate = ContentState.iw1;
                    break;

                case Op.OpcodeClass.Variable:
                    _varemaining = length;
                    _cstate = ContentState.vardata;
                    // Clears what is left of the previous payload before this one is collected.
                    DataBuffer.SetLength(0L);
                    break;

                default:
                    throw new Exception("E2124-22: unexpected opcode class [" + _cls.ToString() + "]."); // NOTRANS
            }
        }

        private void SetContentState(ContentState snew)
        {
            // The schema buffer is created only on an actual change into schema state, so text
            // already collected survives a repeated request for that state.
            if (_cstate != snew)
            {
                _cstate = snew;

                if (_cstate == ContentState.schema)
                {
                    InitializeForSchemaData();
                }
            }
        }

        private void ProcessResult(InstructionCode inscode, int flags, int index, byte[]? data)
        {
            // Subclasses see every instruction code here, including unknown ones, before it is
            // dispatched.
            this.OnBeforeProcessInstruction(inscode);

            switch (inscode)
            {
                case InstructionCode.Print:
                case InstructionCode.Warning:
                    Print((DataTypeIdentifier)flags, data!);
                    break;

                case InstructionCode.RecordSetHeader:
                    ProcessRecordHeader(data!);
                    break;

                case InstructionCode.RecordSelect:
                    ProcessRecordSelect(data!);
                    break;

                case InstructionCode.RecordSetTrailer:
                    ProcessRecordTrailer(data!);
                    break;

                case InstructionCode.StatementCompleted:
                    ProcessStatementCompleted(index);
                    break;

                case InstructionCode.RaiseError:
                    ProcessRaiseError(index);
                    break;

                case InstructionCode.SchemaData:
                    // Makes the decoder read the following bytes as schema text, up to the marker
                    // byte.
                    SetContentState(ContentState.schema);
                    break;

                case InstructionCode.SchemaModified:
                    OnSchemaModified();
                    break;

                default:
                    // Unexpected or unknown type: do not process the data any further.
                    Log.Warning(
                        "W2428-03: [VmCodeReader] ignored result instruction [{0}].", // NOTRANS
                        inscode);
                    break;
            }
        }

        private void InitializeForSchemaData()
        {
            _schemabuffer = new MemoryStream();
        }

        private void ProcessSchemaData(byte[] code, int offset, int length)
        {
            _schemabuffer!.Write(code, offset, length);
        }

        private void ProcessSchemaFinal()
        {
            _schemabuffer!.Position = 0L;
            string sql;

            // Byte-order-mark detection is off, so the bytes are read as UTF-8 as given. Disposing
            // the reader also closes the schema buffer.
            using (var sr = new StreamReader(_schemabuffer, Encoding.UTF8, false))
            {
                sql = sr.ReadToEnd();
                _schemabuffer = null;
            }

            this.OnSchemaReceived(sql);
        }

        private void ProcessRecordHeader(byte[] data)
        {
            // Each header replaces the layout used to parse the rows that follow it.
            _layout = Records.ClientRecordLayout.FromHeader(data);

            if (ShowLayout || ShowInstructions)
            {
                this.TraceDown("record-layout: \n{0}", _layout.ToDebugString());
            }

            _currentset = new RecordSet(_layout);
        }

        private void ProcessRecordSelect(byte[] data)
        {
            // Needs a preceding RecordSetHeader; without one, _layout and _currentset are null.
            var record = new RecordDataReader().Deserialize(_layout!, data); // Parse native records
            _currentset!.AddRecord(record);
        }

        private void ProcessRecordTrailer(byte[] data)
        {
            // The row count is read as an INT from the start of the payload.
            DataType t = DataTypeFactory.Create(DataTypeIdentifier.INT);
            int count = t.ExtractInt32(data, 0);

            if (ShowCount || ShowData)
            {
                Trace("{0} row(s) affected.", count);
            }

            // Only the trailer adds a set to the results, so a set that never receives a trailer
            // does not appear there.
            _results.Add(_currentset!);
            _currentset = null;
        }
    }
}
