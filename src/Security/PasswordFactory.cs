using System;
using System.Linq;
using Common;
using Security.Interfaces.Passwords;

namespace Security
{
	/// <summary>
	/// User credential factory class.
	/// </summary>
	public static class PasswordFactory
	{
		/// <summary>
		/// Parse text as password model object.
		/// </summary>
		/// <param name="argument">The text form of the password notation to be parsed.</param>
		/// <returns>The <see cref="IPasswordHandle">password</see>.</returns>
		/// <exception cref="NotSupportedException">The password scheme was not supported.</exception>
		public static IPasswordHandle Parse(string argument)
		{
			// Only the first ':' splits, so "password:a:b" gives the secret "a:b"; empty entries
			// are dropped.
			var token = argument.Split(new[]{':'}, 2, StringSplitOptions.RemoveEmptyEntries);

			IPasswordHandle handle;

			// An empty argument leaves no token, so token[0] throws IndexOutOfRangeException.
			if (token[0] == "password")
			{
				// "password" with no secret yields an empty password, not null.
				handle = new Passwords.PlainTextPassword(token.Skip(1).FirstOrDefault() ?? String.Empty);
			}
			else
			{
				throw new NotSupportedException("E4661-08: password scheme "+token[0].Quote()+" was not supported.");
			}

			return handle;
		}

		/// <summary>
		/// Return the password handle for a plain-text secret.
		/// </summary>
		/// <param name="password">The plain-text secret.</param>
		/// <returns>The <see cref="IPasswordHandle">password</see>.</returns>
		public static IPasswordHandle FromPlainText(string password)
		{
			return new Passwords.PlainTextPassword(password ?? String.Empty);
		}
	}
}
