namespace SQL2DB.Interfaces
{
    public enum EngineMessageKind
    {
        /// <summary>
        /// Unspecified is 0, the value of an unset kind.
        /// </summary>
        Unspecified,
        PrintOutput,
        SchemaOutput,
    }
}
