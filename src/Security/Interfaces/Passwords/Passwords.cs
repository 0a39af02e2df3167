/*
 * Password services: IPasswordService exposes its identity, sends activation codes and creates
 * IPasswordContext objects, which generate challenges and check activations and logins by user
 * name. IPasswordHandle exposes an Error property alongside its bool-returning methods.
 */
using System;

namespace Security.Interfaces.Passwords
{
	public interface IPasswordContext : IServiceProvider {
		void GenerateChallenge(byte[] commitment, out byte[] challenge, out byte[] managerkey);
		void DecryptActivation(string upn, byte[] c1, byte[] c2);
		bool VerifyActivation(string upn, byte[] pwdr1);
		bool VerifyLogin(string upn, byte[] r, byte[] s);
	}

	public interface IPasswordContextCredentials {
		ISecurityPrincipal HostIdentity { get; }
		string AuthenticatedName { get; }
		object Method { get; }
	}

	public interface IPasswordHandle {
		Exception Error { get; }
		bool GetPlainText(out string password);
		bool ComparePassword(IPasswordKeyHandle password);
	}

	public interface IPasswordService : IServiceProvider {
		ISecurityPrincipal Identity { get; }
		IPasswordContext CreateContext();
		string SendActivationCode(string subscribername);
	}
}
