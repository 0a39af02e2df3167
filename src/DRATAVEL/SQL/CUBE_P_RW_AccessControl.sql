CREATE PROCEDURE CUBE_P_RW_AccessControl
	@AttachmentKey VARBINARY(32) = NULL,
	@UserName VARCHAR(256) = NULL,
	@CreatedTime DATETIME = NULL,
	@Privilege INT = NULL
AS
BEGIN
	-- Writes a replicated access entry of an attachment.
	DECLARE @AttachmentID INT, @UserID INT
	SELECT @AttachmentID = AttachmentID FROM CUBE_ATTACHMENT WHERE AttachmentKey = @AttachmentKey
	IF @AttachmentID IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-25: replicated access entry without attachment.' AS ErrorMessage, 1 AS StatusCode
		RETURN 1
	END
	EXECUTE @UserID = CUBE_P_UserEstablish @UserName, @CreatedTime
	IF EXISTS (SELECT * FROM CUBE_ATTACHMENT_ACCESS WHERE AttachmentID = @AttachmentID AND UserID = @UserID)
		UPDATE CUBE_ATTACHMENT_ACCESS SET Privilege = @Privilege, ModifiedTime = @CreatedTime
			WHERE AttachmentID = @AttachmentID AND UserID = @UserID
	ELSE
		INSERT INTO CUBE_ATTACHMENT_ACCESS (AttachmentID, UserID, Privilege, CreatedTime, ModifiedTime)
			VALUES (@AttachmentID, @UserID, @Privilege, @CreatedTime, @CreatedTime)
	RETURN 0
END
