/*
 * Carries a delete request: the target folder and whether to erase.
 */
namespace Communication.Interfaces.Mail
{
    public class MailDeleteParameters
    {
        public bool Erase;

        public MailBoxFolderName Folder;
    }
}
