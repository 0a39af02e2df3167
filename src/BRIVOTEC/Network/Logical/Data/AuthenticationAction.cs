/*
 * Authentication actions, with zero reserved for Unspecified, the default value.
 */
namespace BRIVOTEC.Network.Logical.Data {
	public enum AuthenticationAction {
		Unspecified = 0,
		LNA = 1
	}
}
