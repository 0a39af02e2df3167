namespace Security.X500
{
    /// <summary>
    /// Values start at 1 and rise by one, so each kind matches its context tag number.
    /// </summary>
    public enum GeneralNameKind { rfc822Name = 1, dNSName, x400Address, directoryName, ediPartyName, uniformResourceIdentifier, IPAddress, registeredID }
}
