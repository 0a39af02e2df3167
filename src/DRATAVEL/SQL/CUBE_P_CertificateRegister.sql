CREATE PROCEDURE CUBE_P_CertificateRegister
	@Timestamp DATETIME = NULL,
	@KeyIdentifier VARCHAR(128) = NULL,
	@ContentKey VARBINARY(32) = NULL,
	@ContentKey20 VARCHAR(20) = NULL,
	@Content VARBINARY(MAX) = NULL,
	@CertificateType VARCHAR(32) = NULL,
	@PublicKeyInfo VARBINARY(MAX) = NULL,
	@AlgorithmOID VARCHAR(64) = NULL,
	@CommonName VARCHAR(256) = NULL,
	@KeyBitSize INT = NULL,
	@WantResult INT = NULL,
	@IsTrustedName INT = NULL
AS
BEGIN
	-- Registers a certificate: its content (kept in the catalog), its public key and its user.
	-- Returns the certificate ID; with WantResult 1 the certificate status is also selected.
	DECLARE @ContentID INT, @PublicKeyID INT, @UserID INT, @CertificateID INT
	IF @KeyIdentifier IS NULL OR @ContentKey IS NULL OR @Content IS NULL OR @CommonName IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-03: certificate key identifier, content and name are required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 0
	END
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	SELECT @ContentID = ContentID FROM CUBE_CONTENT WHERE ContentKey = @ContentKey
	IF @ContentID IS NULL
	BEGIN
		INSERT INTO CUBE_CONTENT (ContentKey, ContentKey20, ContentLength, Content, LocalState, CreatedTime, ModifiedTime)
			VALUES (@ContentKey, @ContentKey20, DATALENGTH(@Content), @Content, 0, @Timestamp, @Timestamp)
		SET @ContentID = @@IDENTITY
	END
	ELSE
		UPDATE CUBE_CONTENT SET Content = @Content, ContentLength = DATALENGTH(@Content) WHERE ContentID = @ContentID AND Content IS NULL
	SELECT @PublicKeyID = PublicKeyID FROM CUBE_PUBLIC_KEY WHERE KeyIdentifier = @KeyIdentifier
	IF @PublicKeyID IS NULL
	BEGIN
		INSERT INTO CUBE_PUBLIC_KEY (KeyIdentifier, PublicKeyInfo, AlgorithmOID, KeyBitSize, CreatedTime)
			VALUES (@KeyIdentifier, @PublicKeyInfo, @AlgorithmOID, @KeyBitSize, @Timestamp)
		SET @PublicKeyID = @@IDENTITY
	END
	EXECUTE @UserID = CUBE_P_UserEstablish @CommonName, @Timestamp
	SELECT @CertificateID = CertificateID FROM CUBE_CERTIFICATE WHERE ContentID = @ContentID
	IF @CertificateID IS NULL
	BEGIN
		INSERT INTO CUBE_CERTIFICATE (ContentID, PublicKeyID, UserID, CertificateType, IsTrustedName, CreatedTime, ModifiedTime)
			VALUES (@ContentID, @PublicKeyID, @UserID, COALESCE(@CertificateType, 'X.509'), COALESCE(@IsTrustedName, 0), @Timestamp, @Timestamp)
		SET @CertificateID = @@IDENTITY
	END
	ELSE IF 0 < @IsTrustedName
		UPDATE CUBE_CERTIFICATE SET IsTrustedName = 1, ModifiedTime = @Timestamp WHERE CertificateID = @CertificateID
	IF @WantResult = 1
		SELECT 110 AS RecordType, @CertificateID AS CertificateID, @KeyIdentifier AS KeyIdentifier
	RETURN @CertificateID
END
