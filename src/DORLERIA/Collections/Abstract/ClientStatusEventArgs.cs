/*
 * Event arguments carrying a client status code and a session state string.
 */
using System;
using DORLERIA.Collections.Data;

namespace DORLERIA.Collections.Abstract
{
	public class ClientStatusEventArgs : EventArgs
	{
		public ClientStatusCode StatusCode;
		public string SessionState;
	}
}
