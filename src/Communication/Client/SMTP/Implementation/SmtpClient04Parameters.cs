/*
 * Keeps the SMTP server port behind the overridable Port property; it starts at 25 and changes
 * only through the setter.
 */
using Common;

using System.Security.Cryptography.X509Certificates;

namespace Communication.Client.SMTP.Implementation
{
    /// <summary>Updatable (public) parameters used by the SMTP client.</summary>

    public abstract class SmtpClient04Parameters : SmtpClient03IO
    {
        #region properties [OVERRIDE]*
        public override      int                    Port            { get => _port;    set => SetPort(value); }
        #endregion
        #region lifetime*

        protected SmtpClient04Parameters() : base()
            {
            _port = 25;                             // defaults, may change for securer operations
            }
        #endregion
        #region methods***

        /// <summary>
        /// The value is stored as given; it later reaches IPEndPoint in the connect path.
        /// </summary>
        void SetPort(int value)                 {   _port = value;                          }
        #endregion
        #region fields

        int                      _port;
        #endregion
        }
    }
