CREATE PROCEDURE CUBE_P_Authenticate
	@Action VARCHAR(32) = NULL,
	@Timestamp DATETIME = NULL,
	@Verifier VARBINARY(64) = NULL,
	@AccessToken VARCHAR(64) = NULL,
	@ClientIP VARCHAR(64) = NULL,
	@KeyIdentifier VARCHAR(128) = NULL,
	@SessionIdentifier VARCHAR(64) = NULL,
	@CertificateContentKey VARBINARY(32) = NULL,
	@CertificateContent VARBINARY(MAX) = NULL,
	@CertificateType VARCHAR(32) = NULL,
	@PublicKeyInfo VARBINARY(MAX) = NULL,
	@AlgorithmOID VARCHAR(64) = NULL,
	@CommonName VARCHAR(256) = NULL,
	@KeyBitSize INT = NULL,
	@IsTrustedName INT = NULL
AS
BEGIN
	-- request: registers the certificate and opens a session holding a token that the verifier
	--          releases; certificate: registers a client certificate and its session;
	-- verify:  releases the token of a verifier once (record 190);
	-- check:   the ticket of a released token (record 191).
	DECLARE @CertificateID INT, @UserID INT, @SessionID INT, @TokenID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF @Action = 'request' OR @Action = 'certificate'
	BEGIN
		IF @SessionIdentifier IS NULL OR (@Action = 'request' AND (@Verifier IS NULL OR @AccessToken IS NULL))
		BEGIN
			SELECT 900 AS RecordType, 'E5211-04: authentication ' + @Action + ' parameters incomplete.' AS ErrorMessage, 6 AS StatusCode
			RETURN 1
		END
		EXECUTE @CertificateID = CUBE_P_CertificateRegister @Timestamp, @KeyIdentifier, @CertificateContentKey, NULL, @CertificateContent,
			@CertificateType, @PublicKeyInfo, @AlgorithmOID, @CommonName, @KeyBitSize, 0, @IsTrustedName
		IF COALESCE(@CertificateID, 0) = 0
			RETURN 1
		SELECT @UserID = UserID FROM CUBE_CERTIFICATE WHERE CertificateID = @CertificateID
		SELECT @SessionID = SessionID FROM CUBE_SESSION WHERE SessionIdentifier = @SessionIdentifier
		IF @SessionID IS NULL
		BEGIN
			INSERT INTO CUBE_SESSION (SessionIdentifier, UserID, CertificateID, ClientIP, CreatedTime, LastUsedTime)
				VALUES (@SessionIdentifier, @UserID, @CertificateID, @ClientIP, @Timestamp, @Timestamp)
			SET @SessionID = @@IDENTITY
		END
		ELSE
			UPDATE CUBE_SESSION SET UserID = @UserID, CertificateID = @CertificateID, ClientIP = @ClientIP, LastUsedTime = @Timestamp
				WHERE SessionID = @SessionID
		IF @Action = 'request'
			INSERT INTO CUBE_ACCESS_TOKEN (SessionID, Verifier, AccessToken, ExpiresIn, State, CreatedTime)
				VALUES (@SessionID, @Verifier, @AccessToken, 3600, 0, @Timestamp)
		RETURN 0
	END
	IF @Action = 'verify'
	BEGIN
		SELECT @TokenID = TokenID FROM CUBE_ACCESS_TOKEN WHERE Verifier = @Verifier AND State = 0
		IF @TokenID IS NULL
			RETURN 1
		UPDATE CUBE_ACCESS_TOKEN SET State = 1, ValidatedTime = @Timestamp WHERE TokenID = @TokenID
		SELECT 190 AS RecordType, AccessToken, ExpiresIn FROM CUBE_ACCESS_TOKEN WHERE TokenID = @TokenID
		RETURN 0
	END
	IF @Action = 'check'
	BEGIN
		SELECT @SessionID = SessionID FROM CUBE_ACCESS_TOKEN WHERE AccessToken = @AccessToken AND State = 1
		IF @SessionID IS NULL
			RETURN 1
		UPDATE CUBE_SESSION SET LastUsedTime = @Timestamp WHERE SessionID = @SessionID
		SELECT 191 AS RecordType, u.UserName, s.SessionIdentifier, k.KeyIdentifier
			FROM CUBE_SESSION s
				JOIN CUBE_USER u ON u.UserID = s.UserID
				JOIN CUBE_CERTIFICATE ce ON ce.CertificateID = s.CertificateID
				JOIN CUBE_PUBLIC_KEY k ON k.PublicKeyID = ce.PublicKeyID
			WHERE s.SessionID = @SessionID
		RETURN 0
	END
	SELECT 900 AS RecordType, 'E5211-05: authentication action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
	RETURN 1
END
