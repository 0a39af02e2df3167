namespace DORLERIA.DynamicData
{
    /// <summary>
    /// Marks the objects the DORLERIA WebDAV binding hands to the DAV actions (AONDAVObject).
    /// </summary>
    public interface IAONDAVObject
    {
    }
}
