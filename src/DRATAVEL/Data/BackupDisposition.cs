/*
 * Backup states spaced by hundreds; Unspecified is the zero default and Failed is 500.
 */
namespace DRATAVEL.Data
{
    public enum BackupDisposition
    {
        Unspecified = 0,

        Disabled = 100,
        Active = 200,

        Failed = 500
    }
}
