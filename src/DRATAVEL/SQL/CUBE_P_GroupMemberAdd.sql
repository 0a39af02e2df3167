CREATE PROCEDURE CUBE_P_GroupMemberAdd
	@GroupID INT = NULL,
	@UserID INT = NULL,
	@RoleName VARCHAR(64) = NULL,
	@SignerName VARCHAR(256) = NULL,
	@Evidence VARBINARY(MAX) = NULL,
	@NotBefore DATETIME = NULL,
	@NotAfter DATETIME = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- Returns 1 when the membership was added, 2 when an existing one was renewed.
	SET @Timestamp = COALESCE(@Timestamp, GETUTCDATE())
	IF EXISTS (SELECT * FROM CUBE_USER_GROUP WHERE GroupID = @GroupID AND UserID = @UserID)
	BEGIN
		UPDATE CUBE_USER_GROUP SET RoleName = @RoleName, SignerName = @SignerName, Evidence = @Evidence,
				NotBefore = @NotBefore, NotAfter = @NotAfter, ModifiedTime = @Timestamp
			WHERE GroupID = @GroupID AND UserID = @UserID
		RETURN 2
	END
	INSERT INTO CUBE_USER_GROUP (GroupID, UserID, RoleName, SignerName, Evidence, NotBefore, NotAfter, CreatedTime, ModifiedTime)
		VALUES (@GroupID, @UserID, @RoleName, @SignerName, @Evidence, @NotBefore, @NotAfter, @Timestamp, @Timestamp)
	RETURN 1
END
