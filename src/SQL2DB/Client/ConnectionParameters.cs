/*
 * Groups connection settings as public string fields with no validation or logic.
 */
namespace SQL2DB.Client
{
    public class ConnectionParameters
    {
        /// <summary>
        /// Each field starts null until assigned, so unset settings reach readers as null.
        /// </summary>
        public string Server;
        public string DirectoryPath;
        public string InitialCatalog;
        public string BlockDeviceDriver;
        public string SecurityMethod;
        public string SecurityKeyIdentifier;
        public string SchemaDLL;
        public string EngineSelection;
        public string CreateIf;
    }
}
