namespace DORLERIA.Security.Data
{
    /// <summary>
    /// internal use only -- provides security export parameters
    /// </summary>
    public class SecurityExportParameters
	{
		/// <summary>
		/// Password is untyped and may hold any password form.
		/// </summary>
		public string UserName;        // the target security context
		public object Password;        // the import password
	}
}
