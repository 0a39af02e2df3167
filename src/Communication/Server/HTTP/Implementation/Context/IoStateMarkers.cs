namespace Communication.Server.HTTP.Implementation.Context
{
    /// <summary>
    /// A context state in which the connection keeps receiving request bytes.
    /// </summary>
    public interface IShouldReceive { }

    /// <summary>
    /// A context state in which the request handler may run.
    /// </summary>
    public interface ICanExecute { }

    /// <summary>
    /// A context state in which response bytes may be sent.
    /// </summary>
    public interface ICanSend { }

    /// <summary>
    /// A context state of a connection that is closing or closed.
    /// </summary>
    public interface IShutdown { }
}
