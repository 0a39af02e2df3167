CREATE PROCEDURE CUBE_P_PermissionSet
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@Action VARCHAR(32) = NULL,
	@AffectedUserName VARCHAR(256) = NULL,
	@PermissionLevel INT = NULL,
	@InitialQuota BIGINT = NULL
AS
BEGIN
	-- Grants or revokes one permission of a user (or group); a grant may give an initial quota.
	-- Access-control dispositions: 3 inserted, 5 existing, 6 not found, 7 deleted.
	DECLARE @UserID INT, @GrantorID INT, @Disposition INT
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF @AffectedUserName IS NULL OR @PermissionLevel IS NULL
	BEGIN
		SELECT 900 AS RecordType, 'E5211-18: permission user and level are required.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	IF @Action = 'grant'
	BEGIN
		EXECUTE @UserID = CUBE_P_UserRegister @AffectedUserName, @Timestamp, @InitialQuota
		IF EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = @PermissionLevel)
			SET @Disposition = 5
		ELSE
		BEGIN
			SELECT @GrantorID = UserID FROM CUBE_USER WHERE UserName = @UserName
			INSERT INTO CUBE_USER_PRIVILEGE (UserID, PermissionLevel, GrantorID, CreatedTime) VALUES (@UserID, @PermissionLevel, @GrantorID, @Timestamp)
			SET @Disposition = 3
		END
	END
	ELSE IF @Action = 'revoke'
	BEGIN
		SELECT @UserID = UserID FROM CUBE_USER WHERE UserName = @AffectedUserName
		IF EXISTS (SELECT * FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = @PermissionLevel)
		BEGIN
			DELETE FROM CUBE_USER_PRIVILEGE WHERE UserID = @UserID AND PermissionLevel = @PermissionLevel
			SET @Disposition = 7
		END
		ELSE
			SET @Disposition = 6
	END
	ELSE
	BEGIN
		SELECT 900 AS RecordType, 'E5211-19: permission action ' + COALESCE(@Action, 'NULL') + ' was not supported.' AS ErrorMessage, 6 AS StatusCode
		RETURN 1
	END
	SELECT 120 AS RecordType, @Disposition AS Disposition, @AffectedUserName AS UserName, @PermissionLevel AS Permission
	RETURN 0
END
