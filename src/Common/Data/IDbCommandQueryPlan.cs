/*
 * Toggles and reads a command's query plan text along with its content type.
 */
namespace Common.Data
{
	public interface IDbCommandQueryPlan
	{
		bool EnableQueryPlan { get; set; }
		string QueryPlanContentType { get; }
		string ReadQueryPlan();
	}
}
