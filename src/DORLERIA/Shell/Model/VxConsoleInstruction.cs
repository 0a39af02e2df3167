/*
 * Implements a command that ignores its arguments and hands the session to an interactive console
 * loaded at run time. It loads an assembly by name, resolves a wallet type, creates an instance,
 * sets its default scheme URI and runs it with the instruction context.
 */
using System.Threading.Tasks;
using DORLERIA.Shell.Abstract;
using Common;
using DORLERIA.Shell.Attributes;
using System.Collections.Generic;
using System;
using DORLERIA.Shell.Data;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using DORLERIA.Security;

namespace DORLERIA.Shell.Model
{
    [CommandName ( "vx-console", "vx" )]
    internal class VxConsoleInstruction : InstructionModelAsync
    {
        #region Operations

        public static VxConsoleInstruction Parse ( IEnumerable<string> tokens )
        {
            return new VxConsoleInstruction ();
        }


        public override Task ExecuteAsync ( IInstructionContext ic )
        {
            Assembly.Load( "vxcoin.console" );
            var type = Common.PartialTypeResolver.Resolve( "VXCOIN.Utilities.VxShellWallet", null );
            // The instance is dynamic, so its members are bound only at run time, and a missing
            // member fails when it is called.
            dynamic wallet = Activator.CreateInstance( type );
            Trace( Verbose, "R5188-13: using console [" + wallet + "] ..." );
            wallet.DefaultSchemeURI = "https://wallet.example/";
            wallet.RunInteractive( ic );
            return Task.FromResult(0);
        }

        #endregion
    }

}
