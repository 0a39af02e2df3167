/*
 * Encodes instructions into the word stream that VmCodeReader decodes. Encode prepares the first
 * word from the instruction's class and opcode, then lets the instruction call WriteFlags,
 * WriteIndex, WriteType and WriteData on this writer. A small state machine checks the order of
 * those calls and fills flags and length into the word. It writes the word once per instruction,
 * before any payload, and pads each payload to a 4-byte boundary. Per-instruction state is held in
 * fields, so one instance encodes one instruction at a time.
 */
using SQL2DB.DataTypes.Abstract;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.Interfaces;
using SQL2DB.Op;
using SQL2DB.PhysicalSchema;
using System;
using System.Collections.Generic;
using System.IO;

namespace SQL2DB.Interop
{
    /// <summary>
    /// Writes sequences of RTOL instruction codes.
    /// </summary>
    public class VmCodeWriter : IInstructionWriter, IInstructionEncoder
    {
        /// <summary>
        /// Steps within one instruction: flags come first, then the index or length, then the
        /// payload for the Double and Variable classes. The end and initial states close the
        /// instruction.
        /// </summary>
        private enum State
        {
            initial,
            flags,
            index,
            data,
            end,
            twoword,
            variable
        }

        private Stream _stream;
        private State _state;
        private uint _iw0; // Current instruction.
        /// <summary>
        /// Records whether the current instruction's first word has been written yet.
        /// </summary>
        private bool _header;
        private OpcodeAttribute _opcode;

        /// <summary>
        /// Concatenates the encodings, in order, into one array.
        /// </summary>
        public byte[] Encode(IEnumerable<Op.Instruction> ops)
        {
            using (var stream = new MemoryStream())
            {
                foreach(var ins in ops)
                {
                    this.Encode(ins, stream);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Encodes an instruction.
        /// </summary>
        /// <param name="ins">Instruction to encode.</param>
        /// <param name="s">Optional; an output stream.</param>
        /// <returns>The number of bytes occupied by the encoded instruction.</returns>
        public int Encode(Op.Instruction ins, Stream? s = null)
        {
            // Without a stream, the bytes go to a scratch MemoryStream, so the call only measures
            // the encoded size.
            if (s == null)
            {
                s = new MemoryStream();
            }

            try
            {
                _stream = s;
                // The size is measured from this start position, so the stream must support
                // Position.
                long p = s.Position;
                _iw0 = ins.GetInstructionWordOne(out _opcode);

                SetState(State.flags);
                ins.Emit(this);
                // Entering end writes the header if the instruction never reached data, so an
                // instruction that wrote only flags still yields its 4-byte word. Entering initial
                // then clears the header flag for the next instruction.
                SetState(State.end);
                SetState(State.initial);

                return (int)(s.Position - p);
            }
            finally
            {
                // The stream is not kept between calls.
                _stream = null!;
            }
        }

        public void WriteFlags(byte flags)
        {
            // Flags can only be written first, and only once per instruction.
            if (_state != State.flags)
            {
                throw new InvalidOperationException();
            }

            if (flags >= InstructionFormat.FlagsLimit)
            {
                throw new InstructionArgumentException("E4238-013: argument exceeds 6 bits limit of flags field."); // NOTRANS
            }

            _iw0 |= (uint)flags << InstructionFormat.FlagsOffset;
            SetState(State.index);
        }

        public void WriteIndex(int index)
        {
            // Flags are optional, so an index may come first.
            if (_state == State.initial || _state == State.flags)
            {
                SetState(State.index);
            }
            else if (_state != State.index)
            {
                throw new InvalidOperationException();
            }

            if (index >= InstructionFormat.LengthLimit)
            {
                throw new InstructionArgumentException("E4404-08: argument exceeds " + InstructionFormat.LengthBits + " bits limit of length field."); // NOTRANS
            }

            // The index shares the length field. For a Variable instruction, this value is what
            // the reader takes as the payload length.
            _iw0 |= (uint)(index & (InstructionFormat.LengthLimit - 1));

            if (_opcode.Class == OpcodeClass.Double)
            {
                SetState(State.twoword);
            }
            else if (_opcode.Class == OpcodeClass.Variable)
            {
                SetState(State.variable);
            }
            else
            {
                // Entering end writes the header now, so a Single-class instruction is complete
                // once its index is written.
                SetState(State.end);
            }
        }

        public void WriteData(byte[] data)
        {
            // When no index was written, the data length fills the length field; e.g. 10 bytes set
            // length 10, and then the header, the data and 2 pad bytes are written.
            if (_state == State.initial || _state == State.flags || _state == State.index)
            {
                SetLength(data.Length);
            }
            else if (_state == State.twoword)
            {
                // The second word of a Double instruction must be exactly 4 bytes.
                if (data.Length != 4)
                {
                    throw new ArgumentException();
                }

                SetState(State.data);
            }
            else if (_state == State.variable)
            {
                // Entering data writes the header word before the variable payload.
                SetState(State.data);
            }
            else
            {
                // Reached on a second WriteData call, or after a Single-class index, because those
                // leave the writer in the data or end state.
                throw new InvalidOperationException("E4238-10: variable length instruction required."); // NOTRANS
            }

            // After the payload, 0xBB bytes pad the stream to the next multiple of 4 of its
            // absolute position, which matches the reader's (consume + 3) & ~3 step. For this to
            // line up, the stream must start on a 4-byte boundary.
            _stream.Write(data, 0, data.Length);

            // Pad:

            while ((_stream.Position & 3L) != 0L)
            {
                _stream.WriteByte(0xBB); // if viewed in a hex editor: "pad bytes"
            }
        }

        public void WriteType(DataTypeIdentifier dbtypeid, bool commandata)
        {
            // A type identifier must fit in 5 bits, which leaves bit 5 for the commandata marker;
            // e.g. identifier 7 with commandata gives flags 0x27.
            RuntimeChecking.Check(
                (int)dbtypeid < 32);

            WriteFlags(
                (byte)((int)dbtypeid | (commandata ? 0x20 : 0x00)));
        }

        private void SetState(VmCodeWriter.State newstate)
        {
            // Only real transitions act, so entering data or end again does not write a second
            // header.
            if (_state != newstate)
            {
                this._state = newstate;

                switch (_state)
                {
                    case State.initial:
                        _header = false;
                        break;

                    case State.data:
                    case State.end:
                        {
                            if (!_header)
                            {
                                EmitHeader();
                            }
                        }
                        break;
                }
            }
        }

        private void EmitHeader()
        {
            // Written in platform byte order, as read back by BitConverter.ToUInt32 in
            // VmCodeReader.
            byte[] bytes = BitConverter.GetBytes(_iw0);
            _stream.Write(bytes, 0, bytes.Length);
            _header = true;
        }

        /// <summary>
        /// A length must stay below the limit to fit the length field; data of the limit length
        /// or longer is rejected.
        /// </summary>
        private void SetLength(int length)
        {
            if (InstructionFormat.LengthLimit <= length)
            {
                throw new InstructionArgumentException("E4238-11: argument exceeds " + InstructionFormat.LengthBits + " bits limit of length field."); // NOTRANS
            }

            // SetLength is reached only from WriteData before any index is written, so the length
            // field is still empty when the length is ORed in.
            _iw0 |= (uint)length;
            this.SetState(State.data);
        }
    }
}
