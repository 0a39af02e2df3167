CREATE PROCEDURE CUBE_P_ATTACH
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@AnchorKey VARBINARY(32) = NULL,
	@AnchorKey20 VARCHAR(20) = NULL,
	@ContentKey VARBINARY(32) = NULL,
	@ContentKey20 VARCHAR(20) = NULL,
	@ContentLength BIGINT = NULL,
	@ContentType VARCHAR(256) = NULL,
	@ContentIndex VARCHAR(256) = NULL,
	@AttachmentKey VARBINARY(32) = NULL,
	@AttachmentKey20 VARCHAR(20) = NULL,
	@SignatureMethod INT = NULL,
	@SignerUserName VARCHAR(256) = NULL,
	@SignerKeyIdentifier VARCHAR(128) = NULL,
	@SignatureTime DATETIME = NULL,
	@SignatureData VARBINARY(MAX) = NULL,
	@Expires DATETIME = NULL,
	@Content VARBINARY(MAX) = NULL
AS
BEGIN
	-- Attaches a content to an anchor (or detaches it) and selects the attach result (record 101,
	-- or 404 when a detached attachment does not exist); attach dispositions: 0 selected,
	-- 1 inserted, 2 updated, 3 deleted, 4 not found.
	DECLARE @AnchorID INT, @ContentID INT, @AttachmentID INT, @UserID INT, @CertificateID INT, @DeleteTime DATETIME, @Disposition INT, @RID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	SET @ContentIndex = COALESCE(@ContentIndex, '')
	IF @AnchorKey IS NULL OR @ContentKey IS NULL OR @AttachmentKey IS NULL OR @ContentType IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-06: attachment anchor, content key, content type and attachment key are required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	SELECT @AttachmentID = AttachmentID, @DeleteTime = DeleteTime FROM CUBE_ATTACHMENT WHERE AttachmentKey = @AttachmentKey
	IF @Action = 'Detach'
	BEGIN
		IF @AttachmentID IS NULL OR NOT @DeleteTime IS NULL
		BEGIN
			SELECT 404 AS RecordType, @ContentKey AS ContentKey, @Timestamp AS InsertTime, @Timestamp AS UpdateTime,
				@ContentType AS ContentType, @ContentIndex AS ContentIndex, NULL AS Content, 4 AS Disposition
			RETURN 0
		END
		SELECT @AnchorID = AnchorID FROM CUBE_ATTACHMENT WHERE AttachmentID = @AttachmentID
		UPDATE CUBE_ATTACHMENT SET DeleteTime = @Timestamp, UpdateTime = @Timestamp WHERE AttachmentID = @AttachmentID
		SET @Disposition = 3
	END
	ELSE IF @Action = 'Attach'
	BEGIN
		EXECUTE @AnchorID = CUBE_P_AnchorRegister @AnchorKey, @AnchorKey20, @Timestamp
		SELECT @ContentID = ContentID FROM CUBE_CONTENT WHERE ContentKey = @ContentKey
		IF @ContentID IS NULL
		BEGIN
			INSERT INTO CUBE_CONTENT (ContentKey, ContentKey20, ContentLength, Content, LocalState, CreatedTime, ModifiedTime)
				VALUES (@ContentKey, @ContentKey20, @ContentLength, @Content, 0, @Timestamp, @Timestamp)
			SET @ContentID = @@IDENTITY
		END
		ELSE IF NOT @Content IS NULL
			UPDATE CUBE_CONTENT SET Content = @Content, ContentLength = COALESCE(@ContentLength, ContentLength), ModifiedTime = @Timestamp
				WHERE ContentID = @ContentID AND Content IS NULL
		EXECUTE @UserID = CUBE_P_UserEstablish @UserName, @Timestamp
		IF @AttachmentID IS NULL
		BEGIN
			INSERT INTO CUBE_ATTACHMENT (AttachmentKey, AttachmentKey20, AnchorID, ContentID, ContentType, ContentIndex, UserID, InsertTime, UpdateTime, Expires)
				VALUES (@AttachmentKey, @AttachmentKey20, @AnchorID, @ContentID, @ContentType, @ContentIndex, @UserID, @Timestamp, @Timestamp, @Expires)
			SET @AttachmentID = @@IDENTITY
			SET @Disposition = 1
		END
		ELSE IF NOT @DeleteTime IS NULL
		BEGIN
			UPDATE CUBE_ATTACHMENT SET DeleteTime = NULL, UpdateTime = @Timestamp, Expires = @Expires, UserID = @UserID
				WHERE AttachmentID = @AttachmentID
			SET @Disposition = 2
		END
		ELSE
			SET @Disposition = 0
		IF NOT @SignatureData IS NULL
		BEGIN
			SELECT @CertificateID = ce.CertificateID
				FROM CUBE_CERTIFICATE ce
					JOIN CUBE_USER u ON u.UserID = ce.UserID
					JOIN CUBE_PUBLIC_KEY k ON k.PublicKeyID = ce.PublicKeyID
				WHERE u.UserName = @SignerUserName AND k.KeyIdentifier = @SignerKeyIdentifier
			DELETE FROM CUBE_SIGNATURE WHERE AttachmentID = @AttachmentID
			INSERT INTO CUBE_SIGNATURE (AttachmentID, CertificateID, SignatureMethod, SignatureTime, AttachTime, SignatureData)
				VALUES (@AttachmentID, @CertificateID, COALESCE(@SignatureMethod, 0), @SignatureTime, @Timestamp, @SignatureData)
			IF @Disposition = 0
			BEGIN
				UPDATE CUBE_ATTACHMENT SET UpdateTime = @Timestamp WHERE AttachmentID = @AttachmentID
				SET @Disposition = 2
			END
		END
	END
	ELSE
	BEGIN
		SELECT 900 AS RecordType, 'E5211-07: attach action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	IF 0 < @Disposition
	BEGIN
		INSERT INTO CUBE_ATTACHMENT_JOURNAL (AttachmentID, UserID, Action, Disposition, EventTime)
			VALUES (@AttachmentID, @UserID, @Action, @Disposition, @Timestamp)
		EXECUTE @RID = CUBE_P_AnchorSetModified @AnchorID, @Timestamp
	END
	SELECT 101 AS RecordType, c.ContentKey, a.InsertTime, a.UpdateTime, a.ContentType, a.ContentIndex, c.Content, @Disposition AS Disposition,
			u.UserName AS SignerUserName, k.KeyIdentifier AS SignerKeyIdentifier, s.SignatureMethod, s.SignatureTime, s.SignatureData
		FROM CUBE_ATTACHMENT a
			JOIN CUBE_CONTENT c ON c.ContentID = a.ContentID
			LEFT JOIN CUBE_SIGNATURE s ON s.AttachmentID = a.AttachmentID
			LEFT JOIN CUBE_CERTIFICATE ce ON ce.CertificateID = s.CertificateID
			LEFT JOIN CUBE_USER u ON u.UserID = ce.UserID
			LEFT JOIN CUBE_PUBLIC_KEY k ON k.PublicKeyID = ce.PublicKeyID
		WHERE a.AttachmentID = @AttachmentID
	RETURN 0
END
