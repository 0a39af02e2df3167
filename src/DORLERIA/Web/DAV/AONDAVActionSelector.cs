/*
 * Uses the base DAV action selector unchanged, adding no behavior.
 */
namespace DORLERIA.Web.DAV
{
    internal class AONDAVActionSelector : Communication.Server.DAV.Factory.DAVActionSelector
    {
        public AONDAVActionSelector() : base()
        {
        }
    }
}
