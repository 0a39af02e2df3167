/*
 * Produces the password by calling the supplied function on every GetPassword request.
 */
using System;
using Security.Interfaces;

namespace Security.Handles
{
	public class PlainTextPasswordKeyHandle : IPasswordKeyHandle
	{
		readonly Func<byte[]> _method;

		public PlainTextPasswordKeyHandle(Func<byte[]> method)
		{
			_method = method;
		}

		public byte[] GetPassword()
		{
			return _method.Invoke();
		}
	}
}
