/*
 * A command's status code; completed is the only value defined.
 */
namespace QUASADEX.Commands
{
    public enum CommandStatusCode
    {
        completed,
    }
}
