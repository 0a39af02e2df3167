/*
 * Ends the chain of abstract POP3 client layers, adding only a protected constructor.
 */
namespace Communication.Client.POP3.Implementation
{
    public abstract class Pop3Client0Z : Pop3Client05Timeouts
    {
        protected Pop3Client0Z() { }
    }
}
