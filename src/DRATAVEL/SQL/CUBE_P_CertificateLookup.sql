CREATE PROCEDURE CUBE_P_CertificateLookup
	@UserName VARCHAR(256) = NULL,
	@KeyIdentifier VARCHAR(128) = NULL
AS
BEGIN
	-- The certificates of a signer: by key identifier, by user name, or both.
	IF @UserName IS NULL AND @KeyIdentifier IS NULL
		RETURN 0
	SELECT 110 AS RecordType, ce.CertificateType, c.Content, u.UserName, k.KeyIdentifier
		FROM CUBE_CERTIFICATE ce
			JOIN CUBE_CONTENT c ON c.ContentID = ce.ContentID
			JOIN CUBE_USER u ON u.UserID = ce.UserID
			JOIN CUBE_PUBLIC_KEY k ON k.PublicKeyID = ce.PublicKeyID
		WHERE (@UserName IS NULL OR u.UserName = @UserName) AND (@KeyIdentifier IS NULL OR k.KeyIdentifier = @KeyIdentifier)
			AND NOT c.Content IS NULL
		ORDER BY ce.CertificateID DESC
	RETURN 0
END
