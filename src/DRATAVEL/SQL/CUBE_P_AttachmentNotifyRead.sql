CREATE PROCEDURE CUBE_P_AttachmentNotifyRead
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@AttachmentKey VARBINARY(32) = NULL
AS
BEGIN
	-- The users to notify of an attachment: the subscribers of its anchor and the users on its
	-- access list.
	DECLARE @AttachmentID INT, @AnchorID INT
	SELECT @AttachmentID = AttachmentID, @AnchorID = AnchorID FROM CUBE_ATTACHMENT WHERE AttachmentKey = @AttachmentKey
	SELECT 113 AS RecordType, u.UserName
		FROM CUBE_USER u
		WHERE EXISTS (SELECT * FROM CUBE_NOTIFICATION n WHERE n.UserID = u.UserID AND n.AnchorID = @AnchorID)
			OR EXISTS (SELECT * FROM CUBE_ATTACHMENT_ACCESS x WHERE x.UserID = u.UserID AND x.AttachmentID = @AttachmentID)
		ORDER BY u.UserName
	RETURN 0
END
