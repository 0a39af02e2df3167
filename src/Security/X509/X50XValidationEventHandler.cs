/*
 * Delegate signature for validation handlers taking a sender object and X50XValidationEventArgs.
 */
using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;


namespace Security.X509
{
    public delegate void X50XValidationEventHandler(Object sender, X50XValidationEventArgs args);
}
