/*
 * A single WebDAV action run through one parameterless Execute call.
 */
namespace Communication.Interfaces
{
    public interface IDAVAction
    {
        void Execute();
    }
}
