/*
 * Database host contract for checking, installing or updating schema objects and running upgrade
 * scripts.
 */
using System.Data;

namespace Common.Data
{
	/// <summary>
	/// Nonzero values are single bits (1, 2, 4, 8), so a bitwise combination such as table | view
	/// gives 9.
	/// </summary>
	public enum SqlSchemaObjectType
	{
		none =	0,
		table =	1,
		procedure = 2,
		function = 4,
		view = 8
	}


	public interface ISqlSchemaHost
	{
		string ProductName { get; }

		bool IsSchemaObjectTypeSupported(SqlSchemaObjectType sotype);
		bool IsSchemaObjectInstalled(SqlSchemaObjectType sotype, string name);
		void InstallSchemaObject(SqlSchemaObjectType sotype, string name, string sql, bool update);
		void InstallUpgradeScript(string sql);
		IDbConnection GetConnection();
	}
}
