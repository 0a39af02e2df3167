/*
 * A folder listing request: a base path, a match pattern and a recursion switch.
 */
namespace Communication.Interfaces.Mail
{
    public class MailFolderArgument
    {
        public string FolderPath;

        public string Pattern;

        public bool Recurse;
    }
}
