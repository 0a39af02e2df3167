namespace System.Web
{
    /// <summary>
    /// The definition of System.Web.HttpServerUtilityBase, for cores which don't have web
    /// components: the server that runs a context.
    /// </summary>
    public abstract class HttpServerUtilityBase
    {
    }
}
