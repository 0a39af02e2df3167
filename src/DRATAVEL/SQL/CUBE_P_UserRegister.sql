CREATE PROCEDURE CUBE_P_UserRegister
	@UserName VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL,
	@InitialQuota BIGINT = NULL
AS
BEGIN
	-- Establishes the user; an initial quota is given only to a user that has none yet.
	DECLARE @UserID INT
	EXECUTE @UserID = CUBE_P_UserEstablish @UserName, @Timestamp
	IF 0 < @InitialQuota
		UPDATE CUBE_USER SET AssertedQuota = @InitialQuota, ModifiedTime = COALESCE(@Timestamp, GETUTCDATE())
			WHERE UserID = @UserID AND AssertedQuota = 0
	RETURN @UserID
END
