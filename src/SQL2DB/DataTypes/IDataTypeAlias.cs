namespace SQL2DB.DataTypes;

/// <summary>
/// A data type that is another name for a type the engine has, so it gets no type of its own in
/// the generated engine code.
/// </summary>
interface IDataTypeAlias
{
}
