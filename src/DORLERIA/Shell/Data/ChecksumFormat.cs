namespace DORLERIA.Shell.Data
{
    public enum ChecksumFormat
    {
        Default = 0,
        Compact = 1,
    }
}
