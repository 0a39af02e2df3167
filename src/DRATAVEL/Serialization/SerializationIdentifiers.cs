/*
 * Content type strings for the DRATAVEL API and for CUBE4296 stream key sets.
 */
namespace DRATAVEL.Serialization
{
    public static class SerializationIdentifiers
    {
        public const string DRATAVELAPIContentType = "x-application/dratavel";
        public const string CUBE4296StreamKeySetContentType = "x-application/cube4296";
    }
}
