namespace QUASADEX.Commands.Errors
{
    /// <summary>
    /// An error as a record: message, type name and the errors nested in it.
    /// </summary>
    public class ErrorInfo
    {
        public string Message;
        public string TypeName;
        public ErrorInfo[] Errors;
    }
}
