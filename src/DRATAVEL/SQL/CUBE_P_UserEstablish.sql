CREATE PROCEDURE CUBE_P_UserEstablish
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Returns the ID of the user (or group principal) of this name, adding it when it is new.
	DECLARE @UserID INT
	SELECT @UserID = UserID FROM CUBE_USER WHERE UserName = @UserName
	IF @UserID IS NULL
	BEGIN
		SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
		INSERT INTO CUBE_USER (UserName, AssertedQuota, BSUsed, BSPurchased, CreatedTime, ModifiedTime)
			VALUES (@UserName, 0, 0, 0, @Timestamp, @Timestamp)
		SET @UserID = @@IDENTITY
	END
	RETURN @UserID
END
