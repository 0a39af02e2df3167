namespace Security.ECAP
{
    /// <summary>
    ///   Represents state of the protocol.
    /// </summary>
    abstract class ProtocolState
    {
        /// <summary>
        /// Trace and error text show the state's type name.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
