namespace Communication.Client.POP3.Implementation
{
   /// <summary>
   /// A client state in which the connection may switch to TLS.
   /// </summary>
   public interface ISupportSecuritySwitch
   {
   }
}
