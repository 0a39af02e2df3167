namespace SQL2DB.Interfaces
{
    public class EngineExecuteOptions
    {
        /// <summary>
        /// Typed as object so this options class needs no reference to the connection type.
        /// </summary>
        public object? LogicalConnection;
        /// <summary>
        /// Uri of source file to be compiled or re-compiled.
        /// </summary>
        public string? SourceFileURI;
    }
}
