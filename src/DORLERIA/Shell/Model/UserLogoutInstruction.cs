/*
 * Implements the logout command, which takes no arguments. It requires a default security context,
 * closes the workspace when one was created and is a DORLERIAWorkspace, and then clears the
 * session's security.
 */
using Common;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using DORLERIA.Collections;
using DORLERIA.Shell.Attributes;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Abstract;
using Security.Context;

namespace DORLERIA.Shell.Model
{
    [CommandName( "user-logout", "logout" )]
    public class UserLogoutInstruction : InstructionModelAsync
    {
        #region Construction

        public UserLogoutInstruction() {
        }

        #endregion


        #region Operations

        public static UserLogoutInstruction Parse( IEnumerable<string> tokens )
        {
            UserLogoutInstruction result = new UserLogoutInstruction();

            // Any token at all makes parsing fail, so only the bare command is accepted.
            foreach( var item in tokens )
            {
                throw new ArgumentException( $"E4525-02: argument not accepted." );
            }

            return result;
        }


        public override async Task ExecuteAsync( IInstructionContext ic )
        {
            if( ic.GetSecurity() is not ISecurityContext security ){
                throw new InvalidOperationException( $"E4525-03: no default security." );
            }

            // The workspace is closed only when it was created and the collections object is a
            // DORLERIAWorkspace.
            if( ic.IsWorkspaceCreated ){
                if( ic.Collections is DORLERIAWorkspace workspace ){
                    await workspace.Close();
                }
            }

            // Cleared only after the workspace close has been awaited, so a close that throws
            // leaves the security in place.
            ic.SetSecurity( (ISecurityContext)null );
        }


        private bool ShouldUnMountCollection( ICollectionManagerEntry entry, ISecurityContext security )
        {
            return entry.Security == security && !entry.IsDefaultApplication;
        }

        #endregion
    }
}
