/*
 * A plain error record built by MIErrorConverter; InnerErrors stays null when there were no inner
 * exceptions.
 */
using System.Collections.Generic;
using Common;
using MIF.Exceptions;


namespace MIF.Data
{
	public class MIErrorInfo
	{
		public string Message;
		public string TypeName;
		public string StackTrace;
		public List<MIErrorInfo> InnerErrors;
	}
}
