namespace Communication.Server.HTTP.Implementation.Response {
    /// <summary>
    /// A response state in which headers and cookies may still be added.
    /// </summary>
    public interface IAllowHeaderWriting {
    }

    /// <summary>
    /// A response state in which content may be written.
    /// </summary>
    public interface IAllowContentWriting {
    }
}
