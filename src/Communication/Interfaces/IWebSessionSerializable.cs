namespace Communication.Interfaces
{
    /// <summary>
    /// Data a web session stores with itself (manifests, authentication data).
    /// </summary>
    public interface IWebSessionSerializable
    {
    }

    /// <summary>
    /// Authentication data of a web session.
    /// </summary>
    public interface IWebSessionAuthenticationData
    {
    }

    /// <summary>
    /// A session item that names the principal of a web session.
    /// </summary>
    public interface IWebSessionPrincipalItem
    {
    }

    /// <summary>
    /// Keeps a browser session from expiring until it is handed back through ReleaseHold.
    /// </summary>
    public interface IWebBrowserSessionHold
    {
    }
}
