/*
 * Collects instructions into a preamble list and a body list, then lays them out with the preamble
 * first, giving each an address by adding up the encoder's return values from a pass with no
 * stream. Branches in the body then take their target address from the body instruction their
 * label points at. The laid-out array and the text listing are each computed only once, lazily, so
 * instructions added after the first use of Listing or ToByteArray are ignored. ToByteArray
 * encodes that same array into bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Text;

namespace SQL2DB.CodeGeneration
{
    using Op;

    using Interfaces;

    /// <summary>
    /// This class aids in the generation of instruction lists. Instruction are added with
    /// the <see cref="WithInstructions"/> method; it also allows to validate a synthetic
    /// disassembly with the <see cref="Listing"/> property.
    /// </summary>
    class VmScriptBuilder
    {
        readonly List<Instruction> _preamble;
        readonly Lazy<Instruction[]> _tobeencoded;
        readonly List<Instruction> _body;
        readonly Lazy<string> _listing;

        public IInstructionEncoder Encoder { get; }
        public string Listing => _listing.Value;

        protected Instruction[] ToBeEncoded => _tobeencoded.Value;

        public VmScriptBuilder()
        {
            _preamble = new List<Instruction>();
            _tobeencoded = new Lazy<Instruction[]>(ValidateToBeEncoded);
            _listing = new Lazy<string>(ValidateListing);
            _body = new List<Instruction>();
            Encoder = new Interop.VmCodeWriter();
        }

        /// <summary>
        /// The flag picks the list to append to; returning this lets calls be chained.
        /// </summary>
        public VmScriptBuilder WithInstructions(IEnumerable<Instruction> inslist, bool preamble = false)
        {
            (preamble ? _preamble : _body).AddRange(inslist);
            return this;
        }

        Instruction[] ValidateToBeEncoded()
        {
            int addr = 0;

            var list = _preamble.Concat(_body).ToList();

            foreach (var ins in list)
            {
                ins.Address = addr;
                // Each instruction's address is the sum of the encoder's results for all earlier
                // ones: if the first returns 3, the second sits at 3.
                addr += Encoder.Encode(ins, null);
            }

            foreach (var ins in _body.OfType<Op.Flow.Branch>())
            {
                // Label.Location indexes the body alone, but the address it reads already includes
                // the preamble's length.
                ins.TargetAddress = _body[ins.Label.Location].Address;
            }

            return list.ToArray();
        }

        string ValidateListing()
        {
            // A running total of the Balance values of earlier instructions, printed beside each
            // one.
            int dec = 0;
            var sb = new StringBuilder();

            foreach (var ins in ToBeEncoded)
            {
                if (ins.CommentsBefore.Any())
                {
                    sb.AppendLine(";");
                    foreach (var c in ins.CommentsBefore)
                    {
                        sb.AppendLine(";   " + c);
                    }
                    sb.AppendLine(";");
                }
                foreach (var l in ins.LabelsBefore)
                {
                    sb.AppendLine(l.Tag + ":");
                }
                // The address is printed as four hex digits and the total right-aligned in three
                // columns.
                sb.AppendFormat("    {0:X4} {1,3} {2}", ins.Address, dec, ins.ToListingString());
                sb.AppendLine();
                dec += ins.Balance;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Serialises the instruction list to a byte array. Hard coded symbolic
        /// addresses are resolved at that stage.
        /// </summary>
        public byte[] ToByteArray()
        {
            using (var ms = new MemoryStream())
            {
                foreach (var ins in ToBeEncoded)
                {
                    Encoder.Encode(ins, ms);
                }
                return ms.ToArray();
            }
        }
    }
}
