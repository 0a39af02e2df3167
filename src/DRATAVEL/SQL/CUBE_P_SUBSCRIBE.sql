CREATE PROCEDURE CUBE_P_SUBSCRIBE
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@AnchorKey VARBINARY(32) = NULL
AS
BEGIN
	-- Adds or removes the caller's subscription to the attachments of an anchor; subscription
	-- dispositions: 1 active, 3 inserted, 6 not found, 7 deleted.
	DECLARE @AnchorID INT, @UserID INT, @Disposition INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF @Action = 'add'
	BEGIN
		EXECUTE @AnchorID = CUBE_P_AnchorRegister @AnchorKey, NULL, @Timestamp
		EXECUTE @UserID = CUBE_P_UserEstablish @UserName, @Timestamp
		IF EXISTS (SELECT * FROM CUBE_NOTIFICATION WHERE AnchorID = @AnchorID AND UserID = @UserID)
			SET @Disposition = 1
		ELSE
		BEGIN
			INSERT INTO CUBE_NOTIFICATION (AnchorID, UserID, CreatedTime) VALUES (@AnchorID, @UserID, @Timestamp)
			SET @Disposition = 3
		END
	END
	ELSE IF @Action = 'remove'
	BEGIN
		SELECT @AnchorID = AnchorID FROM CUBE_ANCHOR WHERE AnchorKey = @AnchorKey
		SELECT @UserID = UserID FROM CUBE_USER WHERE UserName = @UserName
		IF EXISTS (SELECT * FROM CUBE_NOTIFICATION WHERE AnchorID = @AnchorID AND UserID = @UserID)
		BEGIN
			DELETE FROM CUBE_NOTIFICATION WHERE AnchorID = @AnchorID AND UserID = @UserID
			SET @Disposition = 7
		END
		ELSE
			SET @Disposition = 6
	END
	ELSE
	BEGIN
		SELECT 900 AS RecordType, 'E5211-08: subscribe action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	SELECT 112 AS RecordType, @AnchorKey AS AnchorKey, @Disposition AS Disposition
	RETURN 0
END
