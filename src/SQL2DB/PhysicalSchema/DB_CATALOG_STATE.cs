/*
 * Catalog states numbered 0 to 14 without gaps and in declaration order, ending at Ready, so
 * default(DB_CATALOG_STATE) is Initial.
 */
namespace SQL2DB.PhysicalSchema
{
    public enum DB_CATALOG_STATE : int
    {
        Initial = 0,
        First = 1,
        SystemSchemaRegister = 2,
        AttachDevices = 3,
        LogInitialize = 4,
        LogRedo = 5,
        SystemSchemaInstall = 6,
        SystemSchemaValidate = 7,
        FirstTimeInstall = 8,
        SystemInstall = 9,
        UserInstall = 10,
        FirstTimeCompleted = 11,
        LogUndo = 12,
        Finish = 13,
        /// <summary>
        /// Fully operational
        /// </summary>
        Ready = 14
    }
}
