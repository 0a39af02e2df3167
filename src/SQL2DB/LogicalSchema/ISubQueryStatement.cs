namespace SQL2DB.LogicalSchema
{
    /// <summary>
    /// A query nested in another statement.
    /// </summary>
    internal interface ISubQueryStatement : IStatement
    {
    }
}
