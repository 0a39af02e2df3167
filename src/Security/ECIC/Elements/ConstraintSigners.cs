namespace Security.ECIC.Elements
{
    // P3236: ECIC 1675 Certificate Format V1 Constraints.    

	public enum ConstraintSigners {
		/// <summary>
		/// Both means both Issuer and Acceptor sign.
		/// </summary>
		None,
		Issuer,
		Acceptor,
		Both
	}
}
