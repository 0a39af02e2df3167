using System;
using System.Data;

namespace Common.Data
{
	/// <summary>
	/// This is a very early, informal binding frame referenced by the <see cref="SerializationBroker"/>.
	/// </summary>
	public class DatabaseBinding
	{
		public string ConnectionString;
		public Type ConnectionClassType;
		public Func<IDbConnection> Factory;
		public string Provider;
		public Type SchemaHostType;
	}
}
