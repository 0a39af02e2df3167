
/*
 * Record of the log collector's implementation type name and how many messages it currently
 * stores.
 */
namespace MIF.Logging.Data
{
    public class LogCollectorMI
    {
        public string Implementation;
        public int NumberOfMessages;
    }
}
