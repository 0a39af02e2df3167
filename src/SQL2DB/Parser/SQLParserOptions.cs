/*
 * Holds parser option flags that all default to off or null. None is one shared instance with
 * mutable fields, so a write to it reaches every caller that falls back to None.
 */
namespace SQL2DB.Parser
{
 public class SQLParserOptions
 {
   public static readonly SQLParserOptions None = new SQLParserOptions();
   public bool EnableQueryPlan = false;
   public bool WantObject = false;
   public string SourceFileURI = null;
 }
}
