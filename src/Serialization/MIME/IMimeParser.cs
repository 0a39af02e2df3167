namespace Serialization.MIME
{   
    public interface IMimeParser
    {
        /// <summary>
        /// Parse an MIME header, body or multipart. If count == 0 the body is completed
        /// </summary>
        bool Parse(byte[] buffer, int offset, ref int count);
    }
}
