namespace SQL2DB.Language.Abstract
{
    /// <summary>
    /// A scope that names are resolved in during validation. What it can resolve (tables, columns,
    /// aliases, schemas, procedures) is given by the capability interfaces it also implements; see
    /// <see cref="ISQLResolutionContextExtensions"/>.
    /// </summary>
    internal interface ISQLResolutionContext
    {
    }
}
