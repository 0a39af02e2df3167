/*
 * Adds the port and initial-security settings, and starts the port at DefaultPort.
 */
namespace Communication.Client.POP3.Implementation
{
    public abstract class Pop3Client04Parameters : Pop3Client03IO
    {
        private int _port;

        public override int Port
        {
            get => _port;
            set => SetPort(value);
        }

        public override bool InitiallySecure { get; set; }

        protected Pop3Client04Parameters()
        {
            _port = DefaultPort;
        }

        private void SetPort(int value)
        {
            // The port is stored only after ValidateEventProcessing(false) returns.
            ValidateEventProcessing(false);
            _port = value;
        }
    }
}
