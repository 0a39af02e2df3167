CREATE PROCEDURE CUBE_P_AttachmentAccessSet
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@AttachmentKey VARBINARY(32) = NULL,
	@Privilege INT = NULL
AS
BEGIN
	-- Sets the access privilege of a user on an attachment; privilege 0 (none) removes the entry.
	DECLARE @AttachmentID INT, @UserID INT, @AnchorID INT, @RID INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	SELECT @AttachmentID = AttachmentID, @AnchorID = AnchorID FROM CUBE_ATTACHMENT WHERE AttachmentKey = @AttachmentKey
	IF @AttachmentID IS NULL OR @UserName IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-09: attachment access entry without attachment or user.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	EXECUTE @UserID = CUBE_P_UserEstablish @UserName, @Timestamp
	IF COALESCE(@Privilege, 0) = 0
		DELETE FROM CUBE_ATTACHMENT_ACCESS WHERE AttachmentID = @AttachmentID AND UserID = @UserID
	ELSE IF EXISTS (SELECT * FROM CUBE_ATTACHMENT_ACCESS WHERE AttachmentID = @AttachmentID AND UserID = @UserID)
		UPDATE CUBE_ATTACHMENT_ACCESS SET Privilege = @Privilege, ModifiedTime = @Timestamp
			WHERE AttachmentID = @AttachmentID AND UserID = @UserID
	ELSE
		INSERT INTO CUBE_ATTACHMENT_ACCESS (AttachmentID, UserID, Privilege, CreatedTime, ModifiedTime)
			VALUES (@AttachmentID, @UserID, @Privilege, @Timestamp, @Timestamp)
	EXECUTE @RID = CUBE_P_AnchorSetModified @AnchorID, @Timestamp
	RETURN 0
END
