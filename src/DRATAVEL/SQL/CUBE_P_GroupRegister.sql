CREATE PROCEDURE CUBE_P_GroupRegister
	@GroupURI VARCHAR(256) = NULL,
	@Timestamp DATETIME = NULL
AS
BEGIN
	-- A group is also a principal of its own name, so that permissions can be granted to it.
	DECLARE @GroupID INT, @UserID INT
	SELECT @GroupID = GroupID FROM CUBE_GROUP WHERE GroupURI = @GroupURI
	IF @GroupID IS NULL
	BEGIN
		EXECUTE @UserID = CUBE_P_UserEstablish @GroupURI, @Timestamp
		INSERT INTO CUBE_GROUP (GroupURI, UserID, CreatedTime)
			VALUES (@GroupURI, @UserID, COALESCE(@Timestamp, GETUTCDATE()))
		SET @GroupID = @@IDENTITY
	END
	RETURN @GroupID
END
