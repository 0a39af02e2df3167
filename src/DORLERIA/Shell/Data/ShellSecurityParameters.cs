/*
 * Holds a file name paired with a password of any type.
 */
namespace DORLERIA.Shell.Data
{
    public class ShellSecurityParameters
    {
        #region Properties

        public string? FileName;
        public object? Password;
    
        #endregion
    }

}
