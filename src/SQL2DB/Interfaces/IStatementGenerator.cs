/*
 * Internal contract for a statement generator, run through a single Generate call with no
 * arguments.
 */
namespace SQL2DB.Interfaces
{
	internal interface IStatementGenerator
	{
        public void Generate();
	}
}
