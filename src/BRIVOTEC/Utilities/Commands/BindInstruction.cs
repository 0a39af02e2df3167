/*
 * Declares the "bind" adapter command as an abstract instruction with no members.
 */
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using System.Net.Sockets;

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("bind")]
    abstract class BindInstruction : Abstract.Instruction
    {
    }
}
