/*
 * Collects a user name and a password as two successive messages. The first Process call stores
 * the user name bytes, the second stores the password and makes the object ready, and any further
 * call throws. Both accepted calls return null, so no reply is produced. The stored bytes are
 * exposed as a UTF-8 string by GetUserName and as a key handle by GetPassword.
 */
using System;
using System.Text;
using Common;
using Security.Interfaces;
using Security.Interfaces.Authentication;
using Security.Handles;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Security.Methods.Passwords
{
    public class PlainTextPasswordAuthentication : IAuthenticationContextWithPassword
    {
        private State _state;
        private byte[] _username;
        private byte[] _password;
        private IServiceProvider _sp;
        private readonly object _requestor;

        private enum State
        {
            initial,
            password,
            ready
        }

        public bool IsReady
        {
            get { return _state == State.ready; }
        }

        public object Requestor
        {
            get { return _requestor; }
        }

        public PlainTextPasswordAuthentication(IServiceProvider sp, object requestor)
        {
            _sp = sp;
            _requestor = requestor;
        }

        public override string ToString()
        {
            return GetType().Name + "(" + _sp?.ToString() + ", " + _requestor?.ToString() + ")";
        }

        /// <summary>
        /// Calls are compiled away unless the VERBOSE symbol is defined.
        /// </summary>
        [Conditional("VERBOSE")]
        private void Trace(string format, params object[] args)
        {
            Log.Debug("["+GetType().Name+"] " + format, args);
        }

        public byte[] Process(byte[] m)
        {
            if (_state == State.initial)
            {
                // The array reference is stored as given, with no checks; a null message is
                // accepted as well.
                _username = m;
                SetState(State.password);
            }
            else if (_state == State.password)
            {
                _password = m;
                SetState(State.ready);
            }
            else
            {
                throw new InvalidOperationException();
            }
            return null;
        }

        public byte[] DeriveKey(byte[] arbitrator)
        {
            throw new NotImplementedException();
        }

        public string GetUserName()
        {
            // Throws if called before the first Process call, because the user name is still null.
            return Encoding.UTF8.GetString(_username);
        }

        public IKeyHandle GetPassword()
        {
            // The handle reads the password through a delegate when it is used, so it sees the
            // value stored by the second Process call even if it was created earlier.
            return new PlainTextPasswordKeyHandle(() => GetPasswordSafe());
        }

        /// <summary>
        /// Provides no services; every lookup returns null.
        /// </summary>
        public object GetService(Type serviceType)
        {
            return null;
        }

        private void SetState(State snew)
        {
            _state = snew;
        }

        private byte[] GetPasswordSafe()
        {
            return _password;
        }
    }
}
