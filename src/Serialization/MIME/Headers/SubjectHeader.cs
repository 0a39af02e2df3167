/*
 * A Subject header with no parsing; the single-argument constructor supplies the name Subject.
 */
namespace Serialization.MIME.Headers
{
    public class SubjectHeader : InternetHeader
    {
        public SubjectHeader(string key, string value) : base(key, value)
        {
        }

        public SubjectHeader(string value) : base("Subject", value)
        {
        }
    }
}
