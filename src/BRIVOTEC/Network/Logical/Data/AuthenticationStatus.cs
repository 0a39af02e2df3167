/*
 * Authentication outcomes; Unspecified is implicitly zero, so it is the default value.
 */
namespace BRIVOTEC.Network.Logical.Data {
	public enum AuthenticationStatus {
		Unspecified,
		Accepted
	}
}
