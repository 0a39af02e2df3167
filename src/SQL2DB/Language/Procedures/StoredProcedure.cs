using SQL2DB.Language.Abstract;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
namespace SQL2DB.Language.Procedures
{
	//-----------------------------
	//-- StoredProcedure
	//-----------------------------

	internal class StoredProcedure : Procedure
	{
		//-------------
		//-- Constructor
		//-------------
		public StoredProcedure(ISQLResolutionContext parent, IQualifiedName procname, int id = -1) : base(parent, procname, id)
		{
		}
	}
}
