namespace BRIVOTEC.Consensus.Data
{
    /// <summary>
    /// Kind byte that opens a control frame, telling a request header from a response header.
    /// </summary>
    public enum ControlHeaderType : byte
    {
        RequestHeader = 1,
        ResponseHeader = 2
    }
}
