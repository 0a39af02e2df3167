/*
 * Implements the login command: it parses options, a user name and an optional password, then
 * opens the user's credential, requires a private key, and may make that credential the session's
 * default security. Execute opens the credential only when no security context was set beforehand.
 * In an interactive shell it retries with console password prompts, then registers the result with
 * the context's certificate store. When the credential becomes the default, its repository URIs
 * are resolved to locators, the first becomes the current repository, and all of them are
 * enlisted.
 */
using Common;

using Security;
using Security.Context;
using Security.Interfaces.Passwords;

using System;
using System.Collections.Generic;
using System.Linq;

using DORLERIA.Shell.Attributes;
using DORLERIA.Security.Data;
using DORLERIA.Exceptions;
using DORLERIA.Shell.Abstract;
using DORLERIA.Security;

namespace DORLERIA.Shell.Model
{
    [CommandName( "user-login", "login" )]
    public class UserLoginInstruction : InstructionModel
    {
        #region Properties

        public object       Password             { get; set; }
        public ISecurityContext Security             { get; set; }
        public string       SecurityDirectory    { get; set; }
        public bool         SetDefault           { get; set; }
        public bool         UseMachineStore      { get; set; }
        public string       UserName             { get; set; }
        public bool         UseStore             { get; set; }

        #endregion

        #region Construction

        public UserLoginInstruction() {
        }

        #endregion


        #region Operations

        public static UserLoginInstruction Parse( IEnumerable<string> tokens )
        {
            // State 1 reads options and positional words; state 2, entered by "-c", takes the next
            // token as the security directory and then returns to state 1.
            int state = 1;
            UserLoginInstruction result = new();

            foreach( string item in tokens )
            {
                if( 1==state ){
                    // Options are checked first at every position, so a password that starts with
                    // "-" is read as an option and rejected unless it matches one.
                    if( item.StartsWith( "-" ) ){ // Option parser...
                        switch ( item ) {
                            case "-d" : result.SetDefault = true    ; break ;
                            case "-s" : result.UseStore = true      ; break ;
                            case "-ms": result.UseStore = true; 
                                        result.UseMachineStore = true; 
                                        break ;
                            case "-c" : state           = 2         ; break ;
                            default   : throw new ArgumentException( $"E4504-10: login option " +
                                           $"{item.Quote()} unsupported." );
                        }
                    } else
                    if( null!= result.UserName ){
                        result.Password = item;
                    } else
                    if( item.ValidateIdentifier() || item.IsQualifiedName() ){
                        result.UserName = item;
                    } else {
                        throw new ArgumentException( $"E4503-10: expected user identifier." );
                    }
                } else
                if( 2==state )
                {
                    result.SecurityDirectory = item;
                    state = 1;
                }
            }

            // A trailing "-c" with no value leaves SecurityDirectory unset.
            return result;
        }


        public override void Execute( IInstructionContext ic )
        {
            if( null==Security ){
                CredentialParameters credp = new();

                credp.Name              = this.UserName;
                credp.UseStore          = this.UseStore;
                credp.Password          = GetPasswordHandle( this.Password );
                credp.UseMachineStore   = this.UseMachineStore;
                credp.SecurityDirectory = this.SecurityDirectory;

                this.Security = TryOpenCredential( ic, credp );
                // The registered context replaces the one just opened, so later steps use whatever
                // the certificate store returns.
                this.Security = ic.Certificates.RegisterContext( Security );

                Trace( Verbose, $"M4521-01: user {Security.UserName} credential [{Security?.ToString()}] opened." );
            }

            if( !Security.HasPrivateKey ){
                throw new NotSupportedException( $"E4830-09: credential private-key required." );
            }

            // The login becomes the default when "-d" asks for it or when the session has no
            // security yet.
            if( SetDefault || null==ic.GetSecurity() )
            {
                ic.SetSecurity( Security );
                Trace( Verbose, $"M4521-02: user {Security.UserName} is default." );
                var repslocs = Security.GetRepositoryURIs().Select( GetRepository ).ToArray();

                // With no repository URIs the current repository is left unchanged, and an empty
                // set is enlisted.
                if( repslocs.Length > 0 ){
                    ic.SetRepository( repslocs.First() );
                }
                ic.Collections.Repositories.Enlist( repslocs );
            }
        }


        private ISecurityContext TryOpenCredential( IInstructionContext ic, CredentialParameters p )
        {
            ISecurityContext result;

            // Only InvalidPasswordException is retried, and only in an interactive shell, where
            // each failure prompts again for a password. Otherwise the exception is rethrown with
            // its stack trace kept.
            do {
                try {
                    result = ic.Protection.OpenCredential( p );
                } catch( InvalidPasswordException ipe ){
                    if( ic.IsInteractiveShell ){
                        p.Password = PasswordFactory.FromPlainText( ic.ReadPasswordFromConsole() );
                        result = null;
                    } else {
                        throw ipe.PreserveStackTrace();
                    }
                }
            } while( result == null );

            return result;
        }

        private IPasswordHandle GetPasswordHandle( object? password )
        {
            IPasswordHandle result;

            // A string is wrapped as plain text, an existing handle passes through, null stays
            // null, and any other type is rejected.
            if( password is string clear ){
                result = PasswordFactory.FromPlainText( clear );
            } else
            if( password is IPasswordHandle handle ){
                result = handle;
            } else
            if( null==password ){
                result = null;
            } else {
                throw new NotSupportedException( $"E4661-13: password argument [{password.GetType().Name}] was not supported." );
            }

            return result;
        }


        private IRepositoryLocator GetRepository( string uri )
        {
            return InstructionModelAsync.RM.GetRepositoryLocator( uri );
        }

        #endregion
    }

}
