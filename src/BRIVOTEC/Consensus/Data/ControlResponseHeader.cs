
/*
 * Declares a response header carrying an error message and a content type.
 */
namespace BRIVOTEC.Consensus.Data
{
    public class ControlResponseHeader
    {
		public string ErrorMessage;
		public string ContentType;
    }
}
