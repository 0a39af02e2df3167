CREATE PROCEDURE CUBE_P_RW_Attachment
	@AnchorKey VARBINARY(32) = NULL,
	@AnchorKey20 VARCHAR(20) = NULL,
	@AttachmentKey VARBINARY(32) = NULL,
	@AttachmentKey20 VARCHAR(20) = NULL,
	@ContentKey VARBINARY(32) = NULL,
	@ContentKey20 VARCHAR(20) = NULL,
	@ContentType VARCHAR(256) = NULL,
	@ContentIndex VARCHAR(256) = NULL,
	@InsertTime DATETIME = NULL,
	@UpdateTime DATETIME = NULL,
	@DeleteTime DATETIME = NULL,
	@Content VARBINARY(MAX) = NULL
AS
BEGIN
	-- Writes a replicated attachment as it is at its source and selects its ID (only result).
	DECLARE @AnchorID INT, @ContentID INT, @AttachmentID INT
	SELECT @AnchorID = AnchorID FROM CUBE_ANCHOR WHERE AnchorKey = @AnchorKey
	IF @AnchorID IS NULL
		EXECUTE @AnchorID = CUBE_P_AnchorRegister @AnchorKey, @AnchorKey20, @UpdateTime
	SELECT @ContentID = ContentID FROM CUBE_CONTENT WHERE ContentKey = @ContentKey
	IF @ContentID IS NULL
	BEGIN
		INSERT INTO CUBE_CONTENT (ContentKey, ContentKey20, ContentLength, Content, LocalState, CreatedTime, ModifiedTime)
			VALUES (@ContentKey, @ContentKey20, DATALENGTH(@Content), @Content, 0, @InsertTime, @UpdateTime)
		SET @ContentID = @@IDENTITY
	END
	ELSE IF NOT @Content IS NULL
		UPDATE CUBE_CONTENT SET Content = @Content, ContentLength = DATALENGTH(@Content) WHERE ContentID = @ContentID AND Content IS NULL
	SELECT @AttachmentID = AttachmentID FROM CUBE_ATTACHMENT WHERE AttachmentKey = @AttachmentKey
	IF @AttachmentID IS NULL
	BEGIN
		INSERT INTO CUBE_ATTACHMENT (AttachmentKey, AttachmentKey20, AnchorID, ContentID, ContentType, ContentIndex, InsertTime, UpdateTime, DeleteTime)
			VALUES (@AttachmentKey, @AttachmentKey20, @AnchorID, @ContentID, @ContentType, COALESCE(@ContentIndex, ''), @InsertTime, @UpdateTime, @DeleteTime)
		SET @AttachmentID = @@IDENTITY
	END
	ELSE
		UPDATE CUBE_ATTACHMENT SET InsertTime = @InsertTime, UpdateTime = @UpdateTime, DeleteTime = @DeleteTime
			WHERE AttachmentID = @AttachmentID
	SELECT @AttachmentID AS AttachmentID
	RETURN 0
END
