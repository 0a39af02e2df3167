/*
 * Implements a command that ignores its arguments and prints the current socket list of the shared
 * web socket pool through the instruction context.
 */
using System.Threading.Tasks;
using DORLERIA.Shell.Abstract;
using Common;
using DORLERIA.Shell.Attributes;
using System.Collections.Generic;
using Communication.Client.WebSocket;

namespace DORLERIA.Shell.Model
{
    [CommandName( "web-socket-pool", "wspool" )]

    internal class WebSocketPoolStatusInstruction : InstructionModelAsync
    {
        #region Operations

        public static WebSocketPoolStatusInstruction Parse( IEnumerable<string> tokens )
        {
            return new WebSocketPoolStatusInstruction();
        }


        public override Task ExecuteAsync( IInstructionContext ic )
        {
            InstructionContextExtensions.PrintWebSocketClientMD( ic, WebSocketPool.Instance.GetSocketList() );
            return Task.FromResult(0);
        }

        #endregion
    }
}
